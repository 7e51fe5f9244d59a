using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TortaNex.Handlers;
using TortaNex.Messaging.Models;
using TortaNex.Server;
using TortaNex.Ui;

namespace TortaNex.Clients
{
    // Issue C (#4) writes this client.
    public class AdminDashboardClient : IAdminDashboardClient
    {
        public Task AuthenticateWithServer(IFullSystemInterface fsi, long timeMilli, string timestamp) => throw new NotImplementedException("issue C");
        public Task PullAllSystemLicenses(IFullSystemInterface fsi) => throw new NotImplementedException("issue C");
        public Task UnlockTortaNexOnline(MainForm mainForm, string username, string password) => throw new NotImplementedException("issue C");
        public Task ValidateGameForThisSim(IFullSystemInterface fsi, ISocketServer server, string gameLicense, int simId, int clientId, string gameVersion, string connVersion) => throw new NotImplementedException("issue C");
        public Task LogErrorToCloudAsync(int simId, long timestamp, string message, string stackTrace, string origin, int sessionId, string errorCode) => throw new NotImplementedException("issue C");
        public Task LogShotToCloudAsync(IFullSystemInterface fsi, CloudShotMessage cloudShotMessage) => throw new NotImplementedException("issue C");
        public Task LogSessionToCloudAsync(GameSession gameSession, IFullSystemInterface fsi) => throw new NotImplementedException("issue C");
        public Task PullRandomShotsFromOnlineDatabase(FormLite formLite, int count, bool includePutts, bool useForSimulationMode, IFullSystemInterface fsi = null) => throw new NotImplementedException("issue C");
        public Task SendHardwareInfoToCloud(HardwareHelper helper) => throw new NotImplementedException("issue C");
        public Task PullVersionAppTargets(int simId) => throw new NotImplementedException("issue C");
        public Task UpdateVersionAppTargets(IList<CloudVersionInfo> info) => throw new NotImplementedException("issue C");
    }
}
