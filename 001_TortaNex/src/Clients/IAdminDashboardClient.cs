/*
 * Asynchronous contract for the admin dashboard calls: authenticating, pulling licenses and
 * version targets, validating a game for a sim, sending hardware info, and logging errors, shots
 * and sessions to the cloud. Most members take an IFullSystemInterface so the implementation can
 * act on the running system. Every member returns a Task for callers to await, and none yields a
 * value through it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TortaNex.Handlers;
using TortaNex.Messaging.Models;
using TortaNex.Server;
using TortaNex.Ui;
using ShotMessage = TortaNex.Messaging.Models.ShotMessage;

namespace TortaNex.Clients
{
    public interface IAdminDashboardClient
    {
        /// <summary>
        /// Takes the time twice, as a millisecond count and as a string.
        /// </summary>
        Task AuthenticateWithServer(
            IFullSystemInterface fsi,
            long timeMilli,
            string timestamp);

        Task PullAllSystemLicenses(IFullSystemInterface fsi);

        Task UnlockTortaNexOnline(
            MainForm mainForm,
            string username,
            string password);

        Task ValidateGameForThisSim(
            IFullSystemInterface fsi,
            ISocketServer server,
            string gameLicense,
            int simId,
            int clientId,
            string gameVersion,
            string connVersion);

        Task LogErrorToCloudAsync(
            int simId, 
            long      timestamp,
            string    message,
            string    stackTrace,
            string    origin,
            int       sessionId,
            string    errorCode);

        Task LogShotToCloudAsync(
            IFullSystemInterface fsi, CloudShotMessage cloudShotMessage);

        Task LogSessionToCloudAsync(
            GameSession gameSession, 
            IFullSystemInterface    fsi);

        /// <summary>
        /// fsi defaults to null, so callers may leave it out.
        /// </summary>
        Task PullRandomShotsFromOnlineDatabase(
            FormLite formLite, 
            int count, 
            bool includePutts,
            bool useForSimulationMode,
            IFullSystemInterface fsi = null);

        Task SendHardwareInfoToCloud(HardwareHelper helper);

        Task PullVersionAppTargets(int simId);

        Task UpdateVersionAppTargets(IList<CloudVersionInfo> info);
    }
}
