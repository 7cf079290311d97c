/*
 * Contract for one managed game: its identity, its install and run state, its save folder and
 * settings, and async operations to set up, run, upgrade, repair, fully update and load its
 * LauncherConfig.
 */
using System;
using Star.LauncherCore.Config;
using System.Threading.Tasks;

namespace Star.LauncherCore
{
    public interface IGame : IDisposable
    {
        string id { get; }
        string name { get; }
        bool isInstalled { get; }
        bool isRunning { get; }
        string localVersion { get; }
        string saveFolder { get; set; }
        EGameState state { get; }
        void SaveSetting();
        void SetSaveFolder(string folder);
        Task Setup();
        Task Run(string args);
        Task Upgrade();
        Task NotifyState();
        Task<long> GetPatchSize();
        Task<ERepaireResult> Repaire();
        Task FullUpdate();
        Task<LauncherConfig> GetConfig();
    }
}
