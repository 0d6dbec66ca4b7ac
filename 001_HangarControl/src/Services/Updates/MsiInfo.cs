using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace HangarControl.Services.Updates;

/// <summary>
/// Reads properties and UpgradeCode relations out of an MSI package. No loggers,
/// no mutation — safe to call from background threads.
/// </summary>
internal static class MsiInfo
{
    /// <summary>
    /// Win32 success code. Each MSI call below compares against 0, either through this constant or
    /// directly.
    /// </summary>
    private const uint ERROR_SUCCESS = 0;
    private const int INSTALLSTATE_DEFAULT = 5;   // installed

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabase(string szDatabasePath, nint szPersist, out nint phDatabase);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenView(nint hDatabase, string szQuery, out nint phView);

    [DllImport("msi.dll")]
    private static extern uint MsiViewExecute(nint hView, nint hRecord);

    [DllImport("msi.dll")]
    private static extern uint MsiViewFetch(nint hView, out nint phRecord);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetString(nint hRecord, uint iField, StringBuilder szValueBuf, ref uint pcchValueBuf);

    [DllImport("msi.dll")]
    private static extern nint MsiCreateRecord(uint cParams);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordSetString(nint hRecord, uint iField, string szValue);

    [DllImport("msi.dll")]
    private static extern uint MsiCloseHandle(nint hAny);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiQueryProductState(string szProduct);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiEnumRelatedProducts(string lpUpgradeCode, uint dwReserved, uint iProductIndex, StringBuilder lpProductBuf);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiGetProductInfo(string szProduct, string szProperty, StringBuilder lpValueBuf, ref uint pcchValueBuf);

    /// <summary>
    /// Lists the product codes "related" to this UpgradeCode (i.e. installed ancestors
    /// of this package), with their install type. Empty list on failure or none found.
    /// </summary>
    public static List<RelatedProduct> FindRelated(string upgradeCode)
    {
        var list = new List<RelatedProduct>();
        if (string.IsNullOrWhiteSpace(upgradeCode)) return list;
        try
        {
            // Enumeration stops at the first non-success return, which also ends a normal list, or
            // after 64 products.
            for (uint i = 0; i < 64; i++)
            {
                // 39 characters hold a 38-character braced product-code GUID plus the terminator.
                var buf = new StringBuilder(39);
                uint rc = MsiEnumRelatedProducts(upgradeCode, 0, i, buf);
                if (rc != ERROR_SUCCESS) break;
                var code = buf.ToString();
                list.Add(new RelatedProduct
                {
                    ProductCode = code,
                    Version = GetProductInfo(code, "VersionString") ?? "",
                    // assignmentType=1 → per-machine, 0/absent → per-user
                    PerMachine = GetProductInfo(code, "AssignmentType") == "1",
                });
            }
        }
        catch { }
        return list;
    }

    private static string? GetProductInfo(string productCode, string property)
    {
        try
        {
            uint len = 0;
            // Two-call sizing. The first call, with len 0, reports the length without the
            // terminator and its return code is ignored. Then +1 is added, e.g. "1.4.2" gives 5
            // and a buffer of 6.
            MsiGetProductInfo(productCode, property, new StringBuilder(1), ref len);
            len += 1;
            var buf = new StringBuilder((int)len);
            // Null when the property can't be read, so a missing AssignmentType makes PerMachine
            // false.
            if (MsiGetProductInfo(productCode, property, buf, ref len) != ERROR_SUCCESS) return null;
            return buf.ToString();
        }
        catch { return null; }
    }

    /// <summary>
    /// ' ALLUSERS=1' for per-machine installs, ' ALLUSERS=""' for per-user ancestors,
    /// or "" if nothing is installed. `detail` describes what was found (for logging).
    /// </summary>
    public static string AllUsersArgFor(string upgradeCode, out string detail)
    {
        var found = FindRelated(upgradeCode);
        detail = found.Count == 0
            ? "no installed version found"
            : string.Join(", ", found.ConvertAll(r => r.Version + " " + (r.PerMachine ? "everyone" : "just me")));
        if (found.Count == 0) return "";
        // Use the newest if several come back (shouldn't normally happen)
        var newest = found[0];
        foreach (var r in found)
        {
            if (System.Version.TryParse(r.Version, out var rv) && System.Version.TryParse(newest.Version, out var nv) && rv > nv)
                newest = r;
        }
        // The leading space lets the result be appended straight onto an msiexec command line. An
        // empty ALLUSERS means a per-user install.
        return newest.PerMachine ? " ALLUSERS=1" : " ALLUSERS=\"\"";
    }

    /// <summary>
    /// Reads a single property value out of an MSI on disk, or null if it can't be
    /// read. Used to detect a package's install identity (ALLUSERS) before launching.
    /// </summary>
    public static string? ReadProperty(string msiPath, string property)
    {
        nint db = nint.Zero, view = nint.Zero, record = nint.Zero, param = nint.Zero;
        try
        {
            // A zero persist argument opens the database read-only.
            if (MsiOpenDatabase(msiPath, nint.Zero, out db) != 0) return null;
            // The name is also bound as a record parameter rather than spliced into the query
            // text.
            var safeProp = (property ?? string.Empty).Replace("'", "");
            if (MsiDatabaseOpenView(db, "SELECT `Value` FROM `Property` WHERE `Property`=?", out view) != 0) return null;
            param = MsiCreateRecord(1);
            if (param == nint.Zero || MsiRecordSetString(param, 1, safeProp) != 0) return null;
            if (MsiViewExecute(view, param) != 0) return null;
            if (MsiViewFetch(view, out record) != 0) return null;

            uint len = 0;
            // The same two-call sizing as GetProductInfo, with +1 for the terminator.
            MsiRecordGetString(record, 1, new StringBuilder(1), ref len);
            len += 1;
            var buf = new StringBuilder((int)len);
            if (MsiRecordGetString(record, 1, buf, ref len) != 0) return null;
            var v = buf.ToString().Trim();
            // An empty or whitespace-only value returns null, the same as a missing property.
            return v.Length > 0 ? v : null;
        }
        catch { return null; }
        finally
        {
            // Handles are closed in reverse order of opening, each only if it was obtained, on
            // every early return too.
            if (record != nint.Zero) MsiCloseHandle(record);
            if (param != nint.Zero) MsiCloseHandle(param);
            if (view != nint.Zero) MsiCloseHandle(view);
            if (db != nint.Zero) MsiCloseHandle(db);
        }
    }

    /// <summary>
    /// True when the product code resolves to an installed product.
    /// </summary>
    public static bool IsInstalled(string productCode)
    {
        if (string.IsNullOrWhiteSpace(productCode)) return false;
        // Only INSTALLSTATE_DEFAULT counts. Advertised, absent or unknown products, and negative
        // error states, all give false.
        try { return MsiQueryProductState(productCode) == INSTALLSTATE_DEFAULT; }
        catch { return false; }
    }

    public sealed class RelatedProduct
    {
        public string ProductCode { get; init; } = "";
        public string Version { get; init; } = "";
        public bool PerMachine { get; init; }
    }
}
