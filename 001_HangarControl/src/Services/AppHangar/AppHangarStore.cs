using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Helpers;
using HangarControl.Models.AppHangar;
using System.IO;
using System.Text.Json;
namespace HangarControl.Services.AppHangar
{
	/// <summary>
	/// JSON file-based storage for AppHangar hangars, profiles, and applications.
	/// Structure: {AppHangarRoot}/Hangars/{hangarId}_{hangarName}/hangar.json
	///            {AppHangarRoot}/Hangars/{hangarId}_{hangarName}/Profiles/{profileId}_{profileName}/profile.json
	///            {AppHangarRoot}/Hangars/{hangarId}_{hangarName}/Profiles/{profileId}_{profileName}/Apps/{appId}_{appName}.json
	/// </summary>
	public sealed class AppHangarStore
	{
		private static readonly JsonSerializerOptions JsonOptions = new()
		{
			WriteIndented = true
		};
		private static string RootFolder => Path.Combine(StoragePaths.AppHangarRootPath(), "Hangars");
		public AppHangarStore()
		{
			try
			{
				// The root must exist before the temp file scan, which otherwise returns early.
				EnsureRootFolderExists();
				// Opportunistic cleanup of orphaned temp files from previous interrupted writes
				CleanupOrphanedTempFiles();
			}
			catch (Exception ex)
			{
				// Failures are swallowed here. The load methods then return empty lists or null,
				// while save and delete methods still throw.
				Log.Error(ex, null, "Failed to initialize AppHangar storage");
				Log.Warn("AppHangar features may be unavailable due to initialization error");
				// This ensures graceful degradation - app continues without AppHangar features
			}
		}
		/// <summary>
		/// Ensures the root Hangars directory exists, handling cases where it might exist as a file.
		/// </summary>
		private void EnsureRootFolderExists()
		{
			const int maxRetries = 3;
			var retryCount = 0;
			Exception? lastException = null;
			while (retryCount < maxRetries)
			{
				try
				{
					retryCount++;
					// Check if path exists as a file
					if (File.Exists(RootFolder))
					{
						Log.Warn($"RootFolder path exists as a file, not directory: {RootFolder}");
						// Try to move the file and create directory
						var backupPath = RootFolder + "_backup_" + DateTime.Now.Ticks + ".txt";
						// The file is moved aside rather than deleted, so its contents survive.
						// Ticks in the name keep repeated backups from colliding.
						File.Move(RootFolder, backupPath);
						Log.Warn($"Moved conflicting file to: {backupPath}");
					}
					if (!Directory.Exists(RootFolder))
					{
						Directory.CreateDirectory(RootFolder);
						Log.Info($"Created AppHangar Hangars directory: {RootFolder}");
					}
					// Success - exit retry loop
					return;
				}
				catch (IOException ex) when (retryCount < maxRetries)
				{
					// The filter matches only while retryCount < 3. A third failure therefore
					// leaves the method unwrapped, and the constructor's catch logs it.
					lastException = ex;
					Log.Warn($"Attempt {retryCount} failed to create directory: {ex.Message}");
					// This backs off 100 ms after the first failure and 200 ms after the second.
					Thread.Sleep(100 * retryCount);
				}
				catch (UnauthorizedAccessException ex) when (retryCount < maxRetries)
				{
					lastException = ex;
					Log.Warn($"Attempt {retryCount} failed due to permissions: {ex.Message}");
					Thread.Sleep(100 * retryCount);
				}
			}
			// If we reach here, all retries failed
			if (lastException != null)
			{
				Log.Error(lastException, null, $"Failed to create directory after {maxRetries} attempts: {RootFolder}");
				throw new InvalidOperationException($"Unable to create AppHangar storage directory: {RootFolder}. Please check permissions and ensure the path is not a file.", lastException);
			}
		}
		// ===== HANGAR OPERATIONS =====
		/// <summary>
		/// Loads all hangars from disk.
		/// </summary>
		public List<Hangar> LoadAllHangars()
		{
			var hangars = new List<Hangar>();
			try
			{
				if (!Directory.Exists(RootFolder))
				{
					return hangars;
				}
				// Find all hangar folders
				var hangarDirs = Directory.GetDirectories(RootFolder);
				foreach (var hangarDir in hangarDirs)
				{
					var hangarJsonPath = Path.Combine(hangarDir, "hangar.json");
					if (File.Exists(hangarJsonPath))
					{
						try
						{
							var json = File.ReadAllText(hangarJsonPath);
							var hangar = JsonSerializer.Deserialize<Hangar>(json, JsonOptions);
							if (hangar != null)
							{
								// Load profiles for this hangar
								hangar.Profiles = LoadProfilesForHangar(hangar.Id);
								hangars.Add(hangar);
							}
						}
						catch (Exception ex)
						{
							// A single unreadable hangar is skipped, so the rest still load and
							// the method never throws.
							Log.Warn($"Failed to load hangar from {hangarDir}: {ex.Message}");
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, null, "Failed to load hangars");
			}
			return hangars;
		}
		/// <summary>
		/// Loads a specific hangar by ID.
		/// </summary>
		public Hangar? LoadHangar(string hangarId)
		{
			try
			{
				var hangarPath = GetHangarFilePath(hangarId);
				if (!File.Exists(hangarPath))
				{
					// The path from GetHangarFilePath for an unknown ID does not exist, so this
					// returns null without touching disk further.
					return null;
				}
				var json = File.ReadAllText(hangarPath);
				var hangar = JsonSerializer.Deserialize<Hangar>(json, JsonOptions);
				if (hangar != null)
				{
					hangar.Profiles = LoadProfilesForHangar(hangarId);
				}
				return hangar;
			}
			catch (Exception ex)
			{
				Log.Error(ex, null, $"Failed to load hangar {hangarId}");
				return null;
			}
		}
		/// <summary>
		/// Saves a hangar to disk.
		/// </summary>
		public void SaveHangar(Hangar hangar)
		{
			try
			{
				if (hangar == null)
				{
					throw new ArgumentNullException(nameof(hangar));
				}
				// A default CreatedUtc marks an item that was never saved, so the creation time is
				// stamped only once.
				if (hangar.CreatedUtc == default)
				{
					hangar.CreatedUtc = DateTime.UtcNow;
				}
				hangar.ModifiedUtc = DateTime.UtcNow;
				// Ensure root Hangars directory exists
				if (!Directory.Exists(RootFolder))
				{
					Directory.CreateDirectory(RootFolder);
				}
				// Find existing hangar folder by ID (might have different name)
				var existingFolder = FindHangarDirectory(hangar.Id);
				var targetFolder = GetHangarDirectory(hangar.Id, hangar.Name);
				// If hangar exists with a different name, rename the folder
				if (existingFolder != null && !string.Equals(existingFolder, targetFolder, StringComparison.OrdinalIgnoreCase))
				{
					try
					{
						Directory.Move(existingFolder, targetFolder);
						Log.Info($"Renamed hangar directory from {Path.GetFileName(existingFolder)} to {Path.GetFileName(targetFolder)}");
					}
					catch (Exception ex)
					{
						Log.Warn($"Failed to rename hangar directory: {ex.Message}.");
						// When the move fails, the save stops so that no second folder with the
						// same ID is created.
						throw;
					}
				}
				else if (existingFolder == null)
				{
					Directory.CreateDirectory(targetFolder);
				}
				// Save hangar.json
				var hangarJsonPath = Path.Combine(targetFolder, "hangar.json");
				var json = JsonSerializer.Serialize(hangar, JsonOptions);
				// hangar.json is written before the profiles because SaveProfile locates the
				// hangar folder by ID and needs it in its final place.
				SafeWriteAllText(hangarJsonPath, json);
				// Save all profiles
				foreach (var profile in hangar.Profiles)
				{
					SaveProfile(hangar.Id, hangar.Name, profile);
				}
				Log.Info($"Saved hangar: {hangar.Name}");
			}
			catch (Exception ex)
			{
				Log.Error(ex, null, $"Failed to save hangar {hangar?.Name}");
				throw;
			}
		}
		/// <summary>
		/// Deletes a hangar from disk.
		/// </summary>
		public void DeleteHangar(string hangarId)
		{
			try
			{
				var hangarDir = FindHangarDirectory(hangarId);
				if (hangarDir != null && Directory.Exists(hangarDir))
				{
					DeleteDirectoryWithRetry(hangarDir);
					Log.Info($"Deleted hangar directory: {hangarDir}");
				}
				else
				{
					Log.Warn($"Hangar directory not found for ID: {hangarId}");
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, null, $"Failed to delete hangar {hangarId}");
				throw;
			}
		}
		/// <summary>
		/// Deletes a directory with retry logic to handle file locks.
		/// </summary>
		private void DeleteDirectoryWithRetry(string directoryPath, int maxRetries = 3, int delayMs = 500)
		{
			Exception? lastException = null;
			for (int i = 0; i < maxRetries; i++)
			{
				try
				{
					// Add a small delay before retry attempts
					if (i > 0)
					{
						Log.Info($"Retry attempt {i + 1}/{maxRetries} to delete directory: {directoryPath}");
						// Attempts 2 and 3 each wait delayMs first, which is 500 ms by default.
						Thread.Sleep(delayMs);
					}
					// Try to remove any read-only attributes first
					TryRemoveReadOnlyAttributes(directoryPath);
					// Actually delete the directory
					Directory.Delete(directoryPath, true);
					// Only the last attempt's exception escapes, because the filters stop catching
					// when i reaches maxRetries - 1.
					return; // Success!
				}
				catch (IOException ex) when (i < maxRetries - 1)
				{
					Log.Warn($"Directory deletion attempt {i + 1} failed: {ex.Message}");
					lastException = ex;
					// Continue to next retry
				}
				catch (UnauthorizedAccessException ex) when (i < maxRetries - 1)
				{
					Log.Warn($"Directory deletion attempt {i + 1} failed (access denied): {ex.Message}");
					lastException = ex;
					// Continue to next retry
				}
			}
			// If we get here, all retries failed
			throw lastException ?? new IOException($"Failed to delete directory after {maxRetries} attempts");
		}
		/// <summary>
		/// Attempts to remove read-only attributes from all files in a directory.
		/// </summary>
		private void TryRemoveReadOnlyAttributes(string directoryPath)
		{
			try
			{
				var dirInfo = new DirectoryInfo(directoryPath);
				if (dirInfo.Exists)
				{
					// Remove read-only from directory itself
					if ((dirInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
					{
						// Directory.Delete with recursion fails on read-only entries, so the
						// attribute is cleared on the folder, its files and its subfolders first.
						dirInfo.Attributes &= ~FileAttributes.ReadOnly;
					}
					// Remove read-only from all files
					foreach (var file in dirInfo.GetFiles("*", SearchOption.AllDirectories))
					{
						if ((file.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
						{
							file.Attributes &= ~FileAttributes.ReadOnly;
						}
					}
					// Remove read-only from all subdirectories
					foreach (var subDir in dirInfo.GetDirectories("*", SearchOption.AllDirectories))
					{
						if ((subDir.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
						{
							subDir.Attributes &= ~FileAttributes.ReadOnly;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Don't fail if we can't remove attributes, deletion might still work
				Log.Warn("Could not remove read-only attributes: " + ex.Message);
			}
		}
		// ===== PROFILE OPERATIONS =====
		/// <summary>
		/// Loads all profiles for a hangar.
		/// </summary>
		public List<Profile> LoadProfilesForHangar(string hangarId)
		{
			var profiles = new List<Profile>();
			try
			{
				// Find the hangar folder by searching for directories starting with hangarId
				var hangarDir = FindHangarDirectory(hangarId);
				if (hangarDir == null)
				{
					return profiles;
				}
				var profilesFolder = Path.Combine(hangarDir, "Profiles");
				if (!Directory.Exists(profilesFolder))
				{
					return profiles;
				}
				// Find all profile folders
				var profileDirs = Directory.GetDirectories(profilesFolder);
				foreach (var profileDir in profileDirs)
				{
					var profileJsonPath = Path.Combine(profileDir, "profile.json");
					if (File.Exists(profileJsonPath))
					{
						try
						{
							var json = File.ReadAllText(profileJsonPath);
							var profile = JsonSerializer.Deserialize<Profile>(json, JsonOptions);
							if (profile != null)
							{
								// Load applications for this profile
								profile.Applications = LoadApplicationsForProfile(hangarId, profile.Id);
								profiles.Add(profile);
							}
						}
						catch (Exception ex)
						{
							Log.Warn($"Failed to load profile from {profileDir}: {ex.Message}");
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, null, $"Failed to load profiles for hangar {hangarId}");
			}
			return profiles;
		}
		/// <summary>
		/// Saves a profile to disk.
		/// </summary>
		private void SaveProfile(string hangarId, string hangarName, Profile profile)
		{
			try
			{
				if (profile == null)
				{
					throw new ArgumentNullException(nameof(profile));
				}
				if (profile.CreatedUtc == default)
				{
					profile.CreatedUtc = DateTime.UtcNow;
				}
				profile.ModifiedUtc = DateTime.UtcNow;
				// Find or determine hangar directory
				var hangarDir = FindHangarDirectory(hangarId);
				if (hangarDir == null)
				{
					// Fall back to the directory derived from the provided name
					hangarDir = GetHangarDirectory(hangarId, hangarName);
					// If no folder for the hangar exists, the profile is skipped with a warning
					// and nothing is thrown.
					if (!Directory.Exists(hangarDir))
					{
						Log.Warn($"Hangar directory not found for ID: {hangarId}");
						return;
					}
				}
				// Find existing profile folder by ID
				var existingFolder = FindProfileDirectory(hangarDir, profile.Id);
				// The target is built from the names passed in, not from hangarDir, so the profile
				// follows a hangar rename done by SaveHangar.
				var targetFolder = GetProfileDirectory(hangarId, hangarName, profile.Id, profile.Name);
				// If profile exists with a different name, rename the folder
				if (existingFolder != null && !string.Equals(existingFolder, targetFolder, StringComparison.OrdinalIgnoreCase))
				{
					try
					{
						Directory.Move(existingFolder, targetFolder);
						Log.Info($"Renamed profile directory from {Path.GetFileName(existingFolder)} to {Path.GetFileName(targetFolder)}");
					}
					catch (Exception ex)
					{
						Log.Warn($"Failed to rename profile directory: {ex.Message}.");
						throw;
					}
				}
				else if (existingFolder == null)
				{
					Directory.CreateDirectory(targetFolder);
				}
				// Save profile.json
				var profileJsonPath = Path.Combine(targetFolder, "profile.json");
				var json = JsonSerializer.Serialize(profile, JsonOptions);
				SafeWriteAllText(profileJsonPath, json);
				// Clean up orphaned app files before saving apps
				var appsFolder = GetApplicationsDirectory(hangarId, hangarName, profile.Id, profile.Name);
				if (Directory.Exists(appsFolder))
				{
					var currentAppIds = new HashSet<string>(profile.Applications.Select(a => a.Id));
					var currentAppFileNames = new HashSet<string>(profile.Applications.Select(a => $"{a.Id}_{MakeSafeFileName(a.Name)}"), StringComparer.OrdinalIgnoreCase);
					// Orphan removal runs before the loop below, so files whose names still match
					// a listed app are kept and then overwritten in place. A file whose ID is no
					// longer listed, or whose name no longer matches its app, is deleted.
					var existingAppFiles = Directory.GetFiles(appsFolder, "*.json");
					foreach (var appFile in existingAppFiles)
					{
						var fileName = Path.GetFileNameWithoutExtension(appFile);
						// This relies on app IDs having no '_'. For example, "a1_My-App.json"
						// yields "a1", but an ID of "a_1" would yield "a", would never match, and
						// its file would be deleted on every save.
						var appId = fileName.Split('_')[0]; // ID is first part before '_'
						if (!currentAppIds.Contains(appId) || !currentAppFileNames.Contains(fileName))
						{
							File.Delete(appFile);
							Log.Info($"Deleted removed application file: {Path.GetFileName(appFile)}");
						}
					}
				}
				// Save all applications with sequence numbers
				for (int i = 0; i < profile.Applications.Count; i++)
				{
					var app = profile.Applications[i];
					// The list position is stored because files are read back in directory order.
					// Sorting by SequenceNumber on load restores the saved order.
					app.SequenceNumber = i;
					SaveApplication(hangarId, hangarName, profile.Id, profile.Name, app);
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, null, $"Failed to save profile {profile?.Name}");
				throw;
			}
		}
		/// <summary>
		/// Loads all applications for a profile.
		/// </summary>
		private List<LaunchableApp> LoadApplicationsForProfile(string hangarId, string profileId)
		{
			var apps = new List<LaunchableApp>();
			try
			{
				// Find the hangar folder by ID
				var hangarDir = FindHangarDirectory(hangarId);
				if (hangarDir == null)
				{
					return apps;
				}
				// Find the profile folder by ID
				var profileDir = FindProfileDirectory(hangarDir, profileId);
				if (profileDir == null)
				{
					return apps;
				}
				var appsFolder = Path.Combine(profileDir, "Apps");
				if (!Directory.Exists(appsFolder))
				{
					return apps;
				}
				// Find all application files
				var appFiles = Directory.GetFiles(appsFolder, "*.json");
				foreach (var appFile in appFiles)
				{
					try
					{
						var json = File.ReadAllText(appFile);
						var app = JsonSerializer.Deserialize<LaunchableApp>(json, JsonOptions);
						if (app != null)
						{
							apps.Add(app);
						}
					}
					catch (Exception ex)
					{
						Log.Warn($"Failed to load app from {appFile}: {ex.Message}");
					}
				}
				// Sort by sequence number
				apps = apps.OrderBy(a => a.SequenceNumber).ToList();
			}
			catch (Exception ex)
			{
				Log.Error(ex, null, $"Failed to load applications for profile {profileId}");
			}
			return apps;
		}
		/// <summary>
		/// Saves an application to disk.
		/// </summary>
		private void SaveApplication(string hangarId, string hangarName, string profileId, string profileName, LaunchableApp app)
		{
			try
			{
				if (app == null)
				{
					throw new ArgumentNullException(nameof(app));
				}
				var appsFolder = GetApplicationsDirectory(hangarId, hangarName, profileId, profileName);
				Directory.CreateDirectory(appsFolder);
				var safeAppName = MakeSafeFileName(app.Name);
				var appFilePath = Path.Combine(appsFolder, $"{app.Id}_{safeAppName}.json");
				var json = JsonSerializer.Serialize(app, JsonOptions);
				SafeWriteAllText(appFilePath, json);
			}
			catch (Exception ex)
			{
				Log.Error(ex, null, $"Failed to save application {app?.Name}");
				throw;
			}
		}
		/// <summary>
		/// Deletes a profile from disk.
		/// </summary>
		public void DeleteProfile(string hangarId, string hangarName, string profileId)
		{
			try
			{
				var hangarDir = FindHangarDirectory(hangarId);
				if (hangarDir == null)
				{
					Log.Warn($"Hangar directory not found for ID: {hangarId}, cannot delete profile");
					return;
				}
				var profileDir = FindProfileDirectory(hangarDir, profileId);
				if (profileDir != null && Directory.Exists(profileDir))
				{
					DeleteDirectoryWithRetry(profileDir);
					Log.Info($"Deleted profile directory: {profileDir}");
				}
				else
				{
					Log.Warn($"Profile directory not found for ID: {profileId}");
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, null, $"Failed to delete profile {profileId}");
				throw;
			}
		}
		/// <summary>
		/// Deletes an application from disk.
		/// </summary>
		public void DeleteApplication(string hangarId, string profileId, string appId)
		{
			try
			{
				var hangarDir = FindHangarDirectory(hangarId);
				if (hangarDir == null)
				{
					Log.Warn($"Hangar directory not found for ID: {hangarId}");
					return;
				}
				var profileDir = FindProfileDirectory(hangarDir, profileId);
				if (profileDir == null)
				{
					Log.Warn($"Profile directory not found for ID: {profileId}");
					return;
				}
				var appsFolder = Path.Combine(profileDir, "Apps");
				if (!Directory.Exists(appsFolder))
				{
					Log.Warn($"Apps directory not found: {appsFolder}");
					return;
				}
				// Find app file by ID (filename is {id}_{name}.json)
				var appFiles = Directory.GetFiles(appsFolder, $"{appId}_*.json");
				foreach (var appFile in appFiles)
				{
					File.Delete(appFile);
					Log.Info($"Deleted application file: {Path.GetFileName(appFile)}");
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, null, $"Failed to delete application {appId}");
				throw;
			}
		}
		// ===== HELPER METHODS =====
		/// <summary>
		/// Gets the directory path for a hangar.
		/// </summary>
		private string GetHangarDirectory(string hangarId, string hangarName)
		{
			var safeHangarName = MakeSafeFileName(hangarName);
			return Path.Combine(RootFolder, $"{hangarId}_{safeHangarName}");
		}
		/// <summary>
		/// Finds the hangar directory by searching for folders that start with the hangar ID.
		/// </summary>
		private string? FindHangarDirectory(string hangarId)
		{
			try
			{
				if (!Directory.Exists(RootFolder))
				{
					return null;
				}
				// Folders are matched on the "{id}_" prefix alone, so the name part can be stale.
				// If several folders match, the first one listed wins.
				var directories = Directory.GetDirectories(RootFolder, $"{hangarId}_*");
				return directories.FirstOrDefault();
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// Gets the file path for a hangar's metadata.
		/// </summary>
		private string GetHangarFilePath(string hangarId)
		{
			var hangarDir = FindHangarDirectory(hangarId);
			// This placeholder path exists only so that File.Exists reports false for an unknown
			// ID.
			if (hangarDir == null)
			{
				// If directory doesn't exist, return a path that will fail gracefully
				return Path.Combine(RootFolder, $"{hangarId}_Unknown", "hangar.json");
			}
			return Path.Combine(hangarDir, "hangar.json");
		}
		/// <summary>
		/// Gets the directory path for a profile.
		/// </summary>
		private string GetProfileDirectory(string hangarId, string hangarName, string profileId, string profileName)
		{
			var hangarDir = GetHangarDirectory(hangarId, hangarName);
			var safeProfileName = MakeSafeFileName(profileName);
			return Path.Combine(hangarDir, "Profiles", $"{profileId}_{safeProfileName}");
		}
		/// <summary>
		/// Finds the profile directory by searching for folders that start with the profile ID.
		/// </summary>
		private string? FindProfileDirectory(string hangarDir, string profileId)
		{
			try
			{
				var profilesFolder = Path.Combine(hangarDir, "Profiles");
				if (!Directory.Exists(profilesFolder))
				{
					return null;
				}
				var directories = Directory.GetDirectories(profilesFolder, $"{profileId}_*");
				return directories.FirstOrDefault();
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// Gets the directory path for applications in a profile.
		/// </summary>
		private string GetApplicationsDirectory(string hangarId, string hangarName, string profileId, string profileName)
		{
			var profileDir = GetProfileDirectory(hangarId, hangarName, profileId, profileName);
			return Path.Combine(profileDir, "Apps");
		}
		/// <summary>
		/// Makes a safe filename by removing invalid characters.
		/// </summary>
		private string MakeSafeFileName(string name)
		{
			if (string.IsNullOrWhiteSpace(name))
			{
				// Blank names map to "Unnamed", so the folder or file still gets a name part after
				// "{id}_".
				return "Unnamed";
			}
			var invalid = Path.GetInvalidFileNameChars();
			// Each invalid character becomes '-'. For example, "My Cessna: 172" becomes
			// "My-Cessna--172" wherever ':' is invalid.
			var safe = string.Join("", name.Select(c => invalid.Contains(c) ? '-' : c));
			safe = safe.Replace(" ", "-");
			// Limit length to avoid path too long errors
			if (safe.Length > 50)
			{
				// The name is cut to 50 characters to keep full paths short. Trimming then removes
				// any '-' left at either end.
				safe = safe.Substring(0, 50);
			}
			// A name made only of spaces or invalid characters trims to an empty string, which
			// leaves "{id}_" as the folder or file name.
			return safe.Trim('-');
		}
		/// <summary>
		/// Writes file content using atomic write-to-temp-then-swap pattern to prevent corruption
		/// if another thread is concurrently reading the file.
		/// All file writes in AppHangarStore use this method.
		/// </summary>
		private void SafeWriteAllText(string path, string contents)
		{
			var dir = Path.GetDirectoryName(path);
			if (dir != null)
			{
				Directory.CreateDirectory(dir);
			}
			// A fresh GUID per write keeps concurrent writers to the same path from sharing a temp
			// file. The ".tmp" ending keeps it out of "*.json" listings and lets
			// CleanupOrphanedTempFiles find it.
			var tempFile = path + $".{Guid.NewGuid():N}.tmp";
			try
			{
				File.WriteAllText(tempFile, contents);
				// Retry File.Move up to 5 times with delays (handles concurrent read locks)
				for (int attempt = 1; attempt <= 5; attempt++)
				{
					try
					{
						// With overwrite, the target is replaced in one step, so a reader sees
						// either the old or the new contents and never a half-written file.
						File.Move(tempFile, path, overwrite: true);
						return;
					}
					catch (Exception moveEx) when ((moveEx is IOException || moveEx is UnauthorizedAccessException) && attempt < 5)
					{
						HcLog.Trace("AppHangarStore", $"[AppHangarStore] {Path.GetFileName(path)} locked (try {attempt}/{5}), retrying: {moveEx.Message}");
						// Waits are 100, 200, 300 and 400 ms, so about one second passes before
						// the fifth attempt.
						Thread.Sleep(100 * attempt);
					}
					catch (Exception moveEx) when (moveEx is IOException || moveEx is UnauthorizedAccessException)
					{
						// Final attempt failed: fall back to simple write
						HcLog.Trace("AppHangarStore", $"[AppHangarStore] Swap failed for {Path.GetFileName(path)}, writing directly: {moveEx.Message}");
						// This fallback writes the target directly, so it gives up the
						// all-or-nothing swap to make sure the data still lands.
						File.WriteAllText(path, contents);
						TryDelete(tempFile);
						return;
					}
				}
			}
			catch (Exception ex)
			{
				HcLog.Trace("AppHangarStore", $"[AppHangarStore] SafeWrite failed for {Path.GetFileName(path)}: {ex.Message}");
				TryDelete(tempFile);
				throw;
			}
		}
		private static void TryDelete(string file ) {
			// Cleanup failures are only traced, so they never hide the exception being rethrown by
			// the caller.
			try { if (File.Exists(file)) File.Delete(file); }
			catch (Exception ex) { HcLog.Trace("AppHangarStore", $"[AppHangarStore] Failed to cleanup temp file: {ex.Message}"); }
		}
		/// <summary>
		/// Cleans up orphaned .tmp files from previous interrupted writes (crash safety).
		/// </summary>
		private void CleanupOrphanedTempFiles()
		{
			try
			{
				if (!Directory.Exists(RootFolder))
					return;
				// The scan covers every level under the root, since temp files sit beside hangar,
				// profile and app files.
				var tempFiles = Directory.GetFiles(RootFolder, "*.tmp", SearchOption.AllDirectories);
				foreach (var tempFile in tempFiles)
				{
					try
					{
						// Only delete if it's an orphaned temp file (older than 1 hour)
						var tempFileInfo = new FileInfo(tempFile);
						// Only files older than an hour are removed, so a temp file from a write
						// still in progress is left alone.
						if ((DateTime.UtcNow - tempFileInfo.LastWriteTimeUtc) > TimeSpan.FromHours(1))
						{
							File.Delete(tempFile);
							HcLog.Trace("AppHangarStore", $"[AppHangarStore] Cleaned up orphaned temp file: {Path.GetFileName(tempFile)}");
						}
					}
					catch (Exception ex)
					{
						HcLog.Trace("AppHangarStore", $"[AppHangarStore] Failed to delete temp file {Path.GetFileName(tempFile)}: {ex.Message}");
					}
				}
			}
			catch (Exception ex)
			{
				HcLog.Trace("AppHangarStore", $"[AppHangarStore] Temp file cleanup failed: {ex.Message}");
			}
		}
	}
}
