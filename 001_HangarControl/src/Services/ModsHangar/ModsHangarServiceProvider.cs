/*
 * Lazily builds one process-wide set of Mods Hangar services, wiring FilePlanService to the same
 * ActiveStateStore that every deploy service later receives. Deploy services are not cached: each
 * call builds a new one around the shared stores and the adapter chosen for that hangar's game
 * key.
 */
using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar
{
    /// <summary>
    /// One shared set of Mods Hangar services for the views and Quick Launch. A deploy service is
    /// made per hangar, because it works with that hangar's game adapter.
    /// </summary>
    public sealed class ModsHangarServiceProvider
    {
        private static ModsHangarServiceProvider? _instance;
        private static readonly object _lock = new();

        public static ModsHangarServiceProvider Instance
        {
            get
            {
                // The lock makes concurrent first calls create exactly one instance.
                lock (_lock)
                    return _instance ??= new ModsHangarServiceProvider();
            }
        }

        public ModsHangarStore Store { get; }
        public IActiveStateStore ActiveStateStore { get; }
        public IFilePlanService FilePlanService { get; }
        public IValidatorService ValidatorService { get; }
        public ILinkService LinkService { get; }
        public IBackupService BackupService { get; }
        public IDependencyService DependencyService { get; }
        public IGameAdapterFactory GameAdapterFactory { get; }

        private ModsHangarServiceProvider()
        {
            Store = new ModsHangarStore();
            ActiveStateStore = new ActiveStateStore();
            // FilePlanService takes the ActiveStateStore built on the line above, so that store
            // must be created first.
            FilePlanService = new FilePlanService(ActiveStateStore);
            ValidatorService = new ValidatorService();
            LinkService = new LinkService();
            BackupService = new BackupService();
            DependencyService = new DependencyService();
            GameAdapterFactory = new GameAdapterFactory();
        }

        public IGameAdapter GetAdapterForHangar(Hangar hangar)
            => GameAdapterFactory.GetAdapter(hangar.GameKey) ?? new GenericAdapter();

        public IDeployService CreateDeployService(string hangarId)
        {
            var hangar = Store.FindHangarById(hangarId);
            // An unknown hangar id does not fail; the deploy service still gets a GenericAdapter.
            var adapter = hangar != null ? GetAdapterForHangar(hangar) : new GenericAdapter();
            return new DeployService(Store, ActiveStateStore, FilePlanService, BackupService, LinkService, adapter);
        }
    }
}
