/*
 * Progress payload for the page. The static Notify builds one and sends it through APIService
 * without awaiting the returned task.
 */
using System.Threading.Tasks;

namespace Star.LauncherCore
{
    /// <summary>
    /// 进度通知
    /// </summary>
    public class ProgressChangeNotify
    {
        public enum EProgressType
        {
            MoveGame,
            DowloadLauncher,
            RepairCheckGame,
            RepairDownloadGame,
            DownloadGame,
            UpgradeGame,
        }

        /// <summary>
        /// Units depend on the operation: download progress is in bytes, while RepairCheckGame
        /// counts files.
        /// </summary>
        public long current;
        public long total;
        public double speed;
        public EProgressType type;

        public static void Notify(EProgressType type, long current, long total, double speed)
        {
            new ProgressChangeNotify { type = type, current = current, total = total, speed = speed }.Exec();
        }

        public Task Exec()
        {
            return APIService.Notify(this);
        }
    }
}
