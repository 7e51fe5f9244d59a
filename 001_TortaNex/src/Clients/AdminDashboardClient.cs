/*
 * Talks to the cloud dashboard over HTTP with JSON bodies: each public method builds a request and
 * sends it through GetAsync or PostAsync, and ReadAsync turns a non-success status or a null
 * answer into an exception. Every public method catches what its request throws and logs it. What
 * follows then depends on the method: a refusal code to the system interface, a default answer, or
 * an empty list handed on. Results reach the rest of the program through calls on the system
 * interface, the socket server or the Lite form, not through return values. One HttpClient, made
 * in the constructor, serves every call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TortaNex.Config;
using TortaNex.Crypto;
using TortaNex.Handlers;
using TortaNex.Messaging.Models;
using TortaNex.Server;
using TortaNex.Ui;

namespace TortaNex.Clients
{
    /// <summary>
    /// The cloud dashboard's HTTP client. Its address is AdminDashboard:BaseAddress in
    /// appsettings.json. Each answer is handed back the way the caller expects it, and a failure
    /// (service down, bad answer) is logged and handed back as a refusal.
    /// </summary>
    public class AdminDashboardClient : IAdminDashboardClient
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Shared by every call. Relative paths such as "api/errors" resolve against its
        /// BaseAddress by the usual URI rules, so a configured address with a path needs a trailing
        /// slash to keep that path.
        /// </summary>
        private readonly HttpClient _httpClient;

        public AdminDashboardClient(ILogger<AdminDashboardClient> logger, IConfiguration configuration)
        {
            _logger = logger;
            // A missing configuration key makes the constructor throw, because new Uri rejects a
            // null string.
            _httpClient = new HttpClient { BaseAddress = new Uri(configuration.GetValue<string>("AdminDashboard:BaseAddress")) };
        }

        public async Task AuthenticateWithServer(IFullSystemInterface fsi, long timeMilli, string timestamp)
        {
            try
            {
                // The UniqueID is a hash of machine facts, so the same machine sends the same id
                // on every run.
                var answer = await PostAsync<ValidationAnswer>("api/installations/authenticate", new { fsi.TortaNexSettings.SimID, UniqueID = Compile.GenUniqueID(), TimeMilli = timeMilli, Timestamp = timestamp });
                // A valid answer passes an empty code; a refused one passes code 5.330.
                fsi.ValidateConnection(answer.Valid, answer.Valid ? "" : "5.330");
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while authenticating the installation with the server. Details: {@Exception}", ex.GetType(), ex);
                // Any failure, including a non-success status or a null answer raised by
                // ReadAsync, is reported as invalid with code 5.342 and the stack trace, so the
                // caller gets a refusal instead of an exception.
                fsi.ValidateConnection(false, "5.342", ex.StackTrace);
            }
        }

        public async Task PullAllSystemLicenses(IFullSystemInterface fsi)
        {
            try
            {
                // UpdateLicensePack is called only when the request succeeds; after a failure it
                // is not called at all.
                fsi.UpdateLicensePack(await GetAsync<List<License>>($"api/sims/{fsi.TortaNexSettings.SimID}/licenses"));
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while pulling the licenses of this system. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        public async Task UnlockTortaNexOnline(MainForm mainForm, string username, string password)
        {
            try
            {
                // The credentials travel in the JSON body, and the answer's Valid flag is only
                // logged.
                var answer = await PostAsync<ValidationAnswer>("api/unlock", new { Username = username, Password = password });
                _logger.LogInformation("The online unlock answered {Valid}", answer.Valid);
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while unlocking TortaNex online. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        public async Task ValidateGameForThisSim(IFullSystemInterface fsi, ISocketServer server, string gameLicense, int simId, int clientId, string gameVersion, string connVersion)
        {
            // Starts as a default answer, with Valid false and every number zero, so that a failed
            // request still yields a refusal below.
            var answer = new ValidationAnswer();
            try
            {
                answer = await PostAsync<ValidationAnswer>("api/games/validate", new { GameLicense = gameLicense, SimID = simId, GameVersion = gameVersion, ConnectionVersion = connVersion });
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while validating the game of client {ClientId}. Details: {@Exception}", ex.GetType(), clientId, ex);
            }

            // Called outside the try so that the client always gets an answer: the service's
            // values on success, or Valid false, GameID 0 and AccessLevel 0 after a failure.
            server.AuthenticationStatusResponse(clientId, answer.Valid, answer.GameID, simId, answer.AccessLevel, answer.UseIonVideoPlayback);
        }

        public async Task LogErrorToCloudAsync(int simId, long timestamp, string message, string stackTrace, string origin, int sessionId, string errorCode)
        {
            try
            {
                // The returned id is not used; the call only has to succeed.
                await PostAsync<IdAnswer>("api/errors", new { SimID = simId, Timestamp = timestamp, Message = message, StackTrace = stackTrace, Origin = origin, SessionID = sessionId, ErrorCode = errorCode });
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while logging an error to the cloud. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// A shot logged for the first time gets its id from the service; the completed shot is
        /// logged again under that id (DbID).
        /// </summary>
        public async Task LogShotToCloudAsync(IFullSystemInterface fsi, CloudShotMessage cloudShotMessage)
        {
            try
            {
                var answer = await PostAsync<IdAnswer>("api/shots", cloudShotMessage);
                // DbID 0 marks a shot that is not yet in the cloud database, so the id from this
                // first post is stored for the later post of the completed shot. A post with a
                // non-zero DbID leaves the stored id alone.
                if (cloudShotMessage.DbID == 0)
                {
                    fsi.UpdateShotDatabaseId(answer.Id);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while logging a shot to the cloud. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// The service gives a starting session its id, which the end of the session carries.
        /// </summary>
        public async Task LogSessionToCloudAsync(GameSession gameSession, IFullSystemInterface fsi)
        {
            try
            {
                var answer = await PostAsync<IdAnswer>("api/sessions", gameSession);
                // TimeEnd 0 means the session is starting, so the new id goes onto the object and
                // into the system interface for the closing post to carry. The answer to a closing
                // post is ignored.
                if (gameSession.TimeEnd == 0)
                {
                    gameSession.SessionID = answer.Id;
                    fsi.UpdateCurrentGameSession(answer.Id);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while logging a game session to the cloud. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Simulation mode hands the shots to the system interface, anything else to the Lite form.
        /// A failed pull hands over no shots.
        /// </summary>
        public async Task PullRandomShotsFromOnlineDatabase(FormLite formLite, int count, bool includePutts, bool useForSimulationMode, IFullSystemInterface fsi = null)
        {
            // Starts empty so that a failed pull still hands over a list with zero shots instead
            // of null.
            var shots = new List<ShotMessage>();
            try
            {
                shots = await GetAsync<List<ShotMessage>>($"api/shots/random?count={count}&includePutts={includePutts}");
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while pulling shots from the online database. Details: {@Exception}", ex.GetType(), ex);
            }

            // The null-conditional calls deliver nothing when the chosen receiver is absent; fsi
            // defaults to null.
            if (useForSimulationMode)
            {
                fsi?.ReceiveFakeShotDataFromCloud(shots);
            }
            else
            {
                formLite?.ReceiveShotsFromCloud(shots);
            }
        }

        public async Task SendHardwareInfoToCloud(HardwareHelper helper)
        {
            try
            {
                // The helper's public properties, the sim id and the machine facts, are serialized
                // as the body.
                await PostAsync<IdAnswer>("api/hardware", helper);
            }
            catch (Exception ex)
            {
                _logger.LogError("Code 1.695. A(n) {ExceptionType} was caught while sending the hardware information to the cloud. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        public async Task PullVersionAppTargets(int simId)
        {
            try
            {
                var targets = await GetAsync<List<CloudVersionInfo>>($"api/sims/{simId}/versions");
                // The targets are only logged here and handed to nothing else.
                _logger.LogInformation("The version targets of this sim are {@VersionTargets}", targets);
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while pulling the version targets. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        public async Task UpdateVersionAppTargets(IList<CloudVersionInfo> info)
        {
            try
            {
                await PostAsync<IdAnswer>("api/versions", info);
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while updating the version targets. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        private async Task<T> GetAsync<T>(string path)
        {
            // The response is disposed when this method returns, after ReadAsync has read its
            // body.
            using var response = await _httpClient.GetAsync(path);
            return await ReadAsync<T>(response);
        }

        private async Task<T> PostAsync<T>(string path, object body)
        {
            // The body is serialized with Newtonsoft.Json and sent as UTF-8 application/json.
            using var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(path, content);
            return await ReadAsync<T>(response);
        }

        // A refusal (any status but success) throws, so callers treat it as a failure.
        private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
        {
            // Throws HttpRequestException for any status outside 200–299, which each caller's
            // catch turns into its failure path.
            response.EnsureSuccessStatusCode();
            // A body that deserializes to null is turned into an exception here, so callers never
            // read fields off a null answer.
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync()) ?? throw new JsonSerializationException("The answer was empty");
        }

        /// <summary>
        /// Shape of the answers to authentication and game validation. Properties missing from the
        /// JSON keep their defaults, false and 0.
        /// </summary>
        private class ValidationAnswer
        {
            public bool Valid { get; set; }
            public int GameID { get; set; }
            public int AccessLevel { get; set; }
            public bool UseIonVideoPlayback { get; set; }
        }

        /// <summary>
        /// Answer that carries the id the service assigned to a new record.
        /// </summary>
        private class IdAnswer
        {
            public int Id { get; set; }
        }
    }
}
