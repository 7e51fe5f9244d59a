/*
 * Builds a table that maps code strings to ErrMessage objects and hands entries out by code. When
 * a code is unknown it returns a fallback object instead. The table comes from one of two sources:
 * the hard-coded list in CompileMessages, or a JSON file under the machine-wide common application
 * data folder. The file is used only when the Version stored in it is strictly greater than the
 * version number held here. The constructor picks a source by whether the file exists,
 * LoadFromJson can repeat that choice later, and SaveMessagesToJson writes the current table and
 * version back to the same file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace TortaNex.Handlers
{
    public class ErrorMessages
    {
        /// <summary>
        /// Used only by LoadFromJson, to record which source was chosen and any exception raised
        /// while turning the file into messages.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Keys are compared as exact text with the dictionary's default comparer, so "1.330" and
        /// "1.3300" are different codes and nothing is parsed as a number. The field is not
        /// readonly because LoadFromJson can swap in a whole new dictionary built from the file.
        /// </summary>
        private Dictionary<string, ErrMessage> _messages = new Dictionary<string, ErrMessage>();

        /// <summary>
        /// Version of the message set now held. A JSON file replaces the compiled list only when
        /// its Version is strictly greater than this value. A successful load raises this value to
        /// the file's Version, and SaveMessagesToJson writes it back out.
        /// </summary>
        private int _internalVersion = 1;

        /// <summary>
        /// Field initializers run before the constructor body, so this path is already set when the
        /// constructor checks for the file. It is built from the common application data folder
        /// plus two nested subfolders and a file name. Saving and loading both use it, so whatever
        /// SaveMessagesToJson writes is what a later load reads.
        /// </summary>
        readonly string _jsonFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BriteTix Golf", "Sim Settings", "im-error-messages.json");

        /// <summary>
        /// After construction the table is filled from the file or from the compiled list. The
        /// exception is a read error in LoadFromJson, which is not caught there and escapes from
        /// this constructor.
        /// </summary>
        public ErrorMessages(ILogger<ErrorMessages> logger)
        {
            _logger = logger;

            // LoadFromJson tests for the file again on its own. If the file disappears between the
            // two checks, LoadFromJson does nothing, and the table stays as the empty dictionary
            // from the field initializer.
            if (File.Exists(_jsonFile))
            {
                LoadFromJson();
            }
            else
            {
                // With no file present, only the compiled list is used. Nothing is written to disk
                // here, so the file exists only after SaveMessagesToJson has been called.
                CompileMessages();
            }
        }

        /// <summary>
        /// Fills the dictionary using Add, which throws ArgumentException on a duplicate key. Each
        /// code string must therefore appear once; the dictionary is emptied first, so a later
        /// LoadFromJson can compile the list again.
        /// </summary>
        private void CompileMessages()
        {
            _messages.Clear();
            #region Input Monitor
            // INITIALIZE
            _messages.Add("1.330", new ErrMessage("Code 1.330. Failed to initialize tracks/camera. Unable to access tracks/camera hardware.", "FSI - InitializeSystem()", true, "Unable to access tracking or camera hardware.", "1.330"));

            // The last constructor argument repeats the dictionary key, as in the entries around
            // it. Lookup uses only the key, so if the two ever differ, nothing in this class
            // notices.
            _messages.Add("1.456", new ErrMessage("Code 1.456. Error while shutting down Linescan systems.", "fsi - DisconnectSystem()", true, "Failed to disconnect Linescan cameras.", "1.456"));
            // Consecutive entries can describe closely related failures. They stay separately
            // retrievable only because their key strings differ.
            _messages.Add("1.492", new ErrMessage("Code 1.492. Error while shutting down Ion3 connection.", "FSI - DisconnectSystem()", true, "Failed to disconnect Ion3 camera.", "1.492"));

            // Listing order has no effect on lookup; it matters only in that a second Add of an
            // existing key throws at the point it appears.
            _messages.Add("1.580", new ErrMessage("Code 1.580. Unable to recover connection of failed hardware. Attempting full system reconnection.", "FSI - ForceFullReconnectionOfSystem()", true, "Attempting full system reconnection.", "1.580"));


            // This entry and the next one share their source label and their fourth argument and
            // differ in their longer text. Only the code a caller asks for tells them apart.
            _messages.Add("1.637", new ErrMessage("Code 1.637. Failed to sync settings from Systool3. Systool3 database file is missing.", "FSI - SyncOriginFiles", true, "Failed to sync configuration settings from Systool3.", "1.637"));
            _messages.Add("1.642", new ErrMessage("Code 1.642. Failed to sync settings from Systool3. Calibration file is missing or corrupt.", "FSI - SyncOriginFiles", true, "Failed to sync configuration settings from Systool3.", "1.642"));

            // Adjacent codes such as these two are unrelated apart from their keys; nothing here
            // derives one code from another.
            _messages.Add("1.694", new ErrMessage("Code 1.694. Error while trying to sync configuration files.", "fsi - SyncConfigFiles()", true, "Unable to sync configuration files.", "1.694"));
            _messages.Add("1.695", new ErrMessage("Code 1.695. Error while retrieving hardware information on system. Details: ", "HardwareHelper - PullHardwareConfig()", true, "Failed to retrieve hardware information.", "1.695"));
            // Its source label is the same text as on 1.694. The label is only stored text and
            // plays no part in lookup.
            _messages.Add("1.735", new ErrMessage("Code 1.735. Previous instance of TortaNex did not shut down gracefully. Possible crash detected.", "fsi - SyncConfigFiles()", true, "Last instance of TortaNex possibly crashed", "1.735"));
            // The third argument is false here and on 1.978, while most neighbouring entries pass
            // true. This method only stores the value and does not act on it.
            _messages.Add("1.974", new ErrMessage("Code 1.974. Unable to access SocketServer or configuration files.", "FSI", false, "Error with game connection system.", "1.974"));

            // Like every entry in this method, the object is built once per call to
            // CompileMessages, so rebuilding the list creates fresh instances.
            _messages.Add("1.978", new ErrMessage("Code 1.978. Error while spooling SocketServer or accessing configuration files.", "FSI - Init", false, "Error starting game connection system.", "1.978"));

            // GenUniqueID is called and its result concatenated into the text at the moment
            // CompileMessages runs. The stored text keeps that value until the list is compiled
            // again. A table loaded from JSON instead holds whatever text the file has under this
            // key.
            _messages.Add("1.984", new ErrMessage("Code 1.984. Failed to validate this installation with the server. Please try again or contact BriteTix Support for more help. UniqueID: " + Crypto.Compile.GenUniqueID(), "FSI - FailedToValidate()", true, "System authentication error.", "1.984"));

            // Keys are text, so "1.1023" would sort before "1.330" as a string even though it is
            // listed after it. No ordering of codes is relied on anywhere in this class.
            _messages.Add("1.1023", new ErrMessage("Code 1.1023. Unable to access required component prior to authentication.", "FSI", true, "System file access error.", "1.1023"));

            // Text in these entries is stored exactly as written, spelling included. Anything that
            // matches on it will see these exact strings.
            _messages.Add("1.1027", new ErrMessage("Code 1.1027. Error occured while starting authenticaion.", "FSI - Init", true, "Unable to start authentication process.", "1.1027"));
          
            // This text ends in "Details" with no colon or trailing space, unlike the "Details: "
            // endings used in other entries.
            _messages.Add("1.1121", new ErrMessage("Code 1.1121. Communication server error. Details", "FSI - HandleCommServerErrorMessage()", true, "Communications server error", "1.1121"));

            // The fourth argument here is an ordinary string like any other. This class attaches
            // no special meaning to its content.
            _messages.Add("1.1347", new ErrMessage("Code 1.1347. Failed to retrieve shot data to use for a simluated shot. System will be using a generated shot message instead.", "FSI - PullNextMessageInShotQueue()", true, "No toast", "1.1347"));


            // TRACKING ERROR MESSAGES
            _messages.Add("1.1896", new ErrMessage("Code 1.1896. Failed to initialize DSP2 tracks.", "FSI - InitializeTrackingSystem()", true, "Failed to connect to DSP2/DSP2.5.", "1.1896"));
            // Shares its fourth argument with 1.1896 but keeps its own key and longer text.
            _messages.Add("1.1901", new ErrMessage("Code 1.1901. Error while attempting to connect to DSP.", "FSI - InitializeTrackingSystem()", true, "Failed to connect to DSP2/DSP2.5.", "1.1901"));
            // This entry and 1.1940 and 1.2298 follow the same wording pattern. Each is still its
            // own key with its own object.
            _messages.Add("1.1906", new ErrMessage("Code 1.1906. Unable to access component for DSP.", "FSI - InitializeTrackingSystem()", true, "Unable to access DSP2/DSP2.5 hardware connection.", "1.1906"));
            // The four entries from 1.1896 to 1.1910 share their source label. The label does not
            // have to be unique, only the key does.
            _messages.Add("1.1910", new ErrMessage("Code 1.1910. Error while initializing DSP tracking system.", "FSI - InitializeTrackingSystem()", true, "Failed to initialize DSP2/DSP2.5", "1.1910"));

            // This entry and the next share their fourth argument; the longer text and the key are
            // what differ.
            _messages.Add("1.1934", new ErrMessage("Code 1.1934. Failed to initialize Linescan tracks.", "FSI - InitializeTrackingSystem()", true, "Failed to connect to Linescan cameras.", "1.1934"));
            // Added between 1.1934 and 1.1940. Any new code placed in this gap still has to be a
            // key not used elsewhere in the method.
            _messages.Add("1.1937", new ErrMessage("Code 1.1937. Error while trying to access hardware for Linescan tracks.", "FSI - InitializeTrackingSystem()", true, "Failed to connect to Linescan cameras.", "1.1937"));
            // Same structure as 1.1906, in the group of four that starts at 1.1934.
            _messages.Add("1.1940", new ErrMessage("Code 1.1940. Unable to access components for Linescan tracks.", "FSI - InitializeTrackingSystem()", true, "Unable to access Linescan hardware connection.", "1.1940"));
            // Last of the group of four that starts at 1.1934, all of which share the same source
            // label.
            _messages.Add("1.1943", new ErrMessage("Code 1.1943. Error while attempting to initialize Linescan tracks.", "FSI - InitializeTrackingSystem()", true, "Failed to initialize Linescan cameras.", "1.1943"));

            // The fourth argument is a shorter form of the longer text. Both are stored unchanged.
            _messages.Add("1.1959", new ErrMessage("Code 1.1959. Failed to initialize tracking system. Check configuration for selected tracking type and try again.", "FSI - InitializeTrackingSystem()", true, "Failed to initialize tracking system.", "1.1959"));

            // Its source label names a different method from the entries around it. The label is
            // free text and is not checked.
            _messages.Add("1.2067", new ErrMessage("Code 1.2067. DSP connection crashed.", "FSI - StartWaitingForShot()", true, "DSP2/DSP2.5 connection terminated unexpectedly.", "1.2067"));

            // Starts a pair of entries with the same source label.
            _messages.Add("1.2293", new ErrMessage("Code 1.2293. Failed to initialize Ion2.", "FSI - InitializeTrackingSystem()", true, "Failed to initialize Ion2.", "1.2293"));
            // Second of the pair that starts at 1.2293.
            _messages.Add("1.2298", new ErrMessage("Code 1.2298. Unable to access components for Ion2 connection.", "FSI - InitializeTrackingSystem()", true, "Unable to access Ion2 hardware connection.", "1.2298"));

            // Starts the group of four that runs to 1.2347, all sharing one source label.
            _messages.Add("1.2335", new ErrMessage("Code 1.2335. Unable to access components for Ion camera.", "FSI - InitializeTrackingSystem()", true, "Unable to access Ion camera hardware connection.", "1.2335"));
            // This text and 1.2347 are identical apart from the code, and both end in an open
            // "message: " label. They remain two entries because their keys differ.
            _messages.Add("1.2338", new ErrMessage("Code 1.2338. Detailed Ion error message: ", "FSI - InitializeTrackingSystem()", true, "Internal Ion error.", "1.2338"));
            // Sits between the two entries whose texts end in an open label.
            _messages.Add("1.2344", new ErrMessage("Code 1.2344. Error initializing Ion camera hardware.", "FSI - InitializeTrackingSystem()", true, "Failed to initialize Ion camera.", "1.2344"));
            // See 1.2338: same text and same fourth argument, different key.
            _messages.Add("1.2347", new ErrMessage("Code 1.2347. Detailed Ion error message: ", "FSI - InitializeTrackingSystem()", true, "Internal Ion error.", "1.2347"));

            // The longer text ends with a trailing space, which is kept as part of the stored
            // string.
            _messages.Add("1.2358", new ErrMessage("Code 1.2358. Failed to initialize camera. Unable to identify camera used. ", "FSI - InitializeCamera()", true, "Unable to identify/initialize Ion camera.", "1.2358"));
            // The source label is a fixed word rather than a method name. It is stored as is, like
            // any other label.
            _messages.Add("1.2559", new ErrMessage("Code 1.2559. General camera hardware exception. Details: ", "PLACEHOLDER", true, "Ion camera hardware error.", "1.2559"));
            #endregion Input Monitor

            #region Settings
            //settings
            _messages.Add("1.2579", new ErrMessage("Code 1.2579. Unable to find SwingViewer on this system. Skipping launching SwingViewer.", "fsi-HandleSwingViewer", false, "SwingViewer application missing.", "1.2579"));
            #endregion settings

            #region Form1
            //form1 stuff
            _messages.Add("2.104", new ErrMessage("Code 2.104. Error while attempting to create FullSystemInterface.", "Form1 - Init", false, "Error occured during system setup.", "2.104"));
            // The prefix before the dot changes to 2 in this section, while both earlier sections
            // use 1. Nothing in this class reads the prefix; it is only part of the key text.
            _messages.Add("2.311", new ErrMessage("Code 2.311. Error while attempting to initialize the tracking/camera systems.", "Form1 - InitTracking()", false, "Failed to initialize tracking or camera system(s).", "2.311"));
            // The third argument is false for all three entries in this section.
            _messages.Add("2.1273", new ErrMessage("Code 2.1273. Error while trying to populate new client into the client display list.", "Form1 - clientListBox_SelectedIndexChanged()", false, "Game connection issue.", "2.1273"));
            #endregion Form1

            #region SocketServer & FileServer Errors
            //commserver errors
            _messages.Add("4.212", new ErrMessage("Code 4.212. ClientID not found in system", "SocketServer - ClientDisconnects()", true, "Failed to connect to game.", "4.212"));
            // Prefix 4 covers both the socket and the file transfer groups in this section.
            _messages.Add("4.343", new ErrMessage("Code 4.343. DirectMessage failed, client not connected.", "SocketServer - DirectMessage()", true, "Failed to send message to connected game.", "4.343"));
            // Shares its fourth argument with 4.958, further down in this section.
            _messages.Add("4.484", new ErrMessage("Code 4.484. Failed to validate requesting game.", "SocketServer - AuthenticationStatusResponse()", true, "Failed to authenticate game.", "4.484"));
            // Compare 4.1214, which has the same longer-text pattern for another server thread.
            _messages.Add("4.520", new ErrMessage("Code 4.520. Failed to start TortaNex communication service.", "SocketServer - StartServerThread()", true, "Failed to start TortaNex service.", "4.520"));
            // Added before 4.650 even though its number is larger. Order does not matter to the
            // dictionary.
            _messages.Add("4.675", new ErrMessage("Code 4.675. Failed to parse encrypted message.", "SocketServer - HandleClients()", true, "Message decryption error.", "4.675"));
            // Its fourth argument is an empty string, as are those of 4.883 and 4.1059. An empty
            // value is stored like any other.
            _messages.Add("4.650", new ErrMessage("Code 4.650. Error while handling incoming messages from connected client.", "SocketServer - HandleClient()", false, "", "4.650"));
            // The longer text carries a fixed date as part of the string. It is stored unchanged.
            _messages.Add("4.665", new ErrMessage("Code 4.665. Legacy SimGlue connection request received. Authentication deprecated as of 10-3-2019.", "SocketServer - HandleMessage()", true, "Legacy game connection denied.", "4.665"));
            // This entry and the next share their source label and their fourth argument, and
            // differ only in key and longer text.
            _messages.Add("4.844", new ErrMessage("Code 4.844. Failed to interpret incoming message.", "SocketServer - HandleMessage()", true, "Failed to handle incoming message.", "4.844"));
            // Second of the pair that starts at 4.844.
            _messages.Add("4.848", new ErrMessage("Code 4.848. Failed to parse incoming message.", "SocketServer - HandleMessage()", true, "Failed to handle incoming message.", "4.848"));
            // The three entries from 4.958 to 4.971 share one source label.
            _messages.Add("4.958", new ErrMessage("Code 4.958. Current game connection does not meet minimum system requirements. Please update your game and try again.", "SocketServer - AuthConnection()", true, "Failed to authenticate game.", "4.958"));
            // Its fourth argument differs from 4.958 and 4.971 even though all three share a
            // source label.
            _messages.Add("4.964", new ErrMessage("Code 4.964. Failed to validate unique game key. Invalid game key supplied.", "SocketServer - AuthConnection()", true, "Failed to validate incomming game connection.", "4.964"));
            // Last of the three entries that start at 4.958.
            _messages.Add("4.971", new ErrMessage("Code 4.971. Game authentication error.", "SocketServer - AuthConnection()", true, "Failed to authenitcate game connection.", "4.971"));
            // Added after 4.971 although its number is lower. The text ends in an open label.
            _messages.Add("4.883", new ErrMessage("Code 4.883. Ping failed for client: ", "SocketServer - SendPing()", false, "", "4.883"));
            // Shares its source label with 4.883 and, like it, passes false and an empty fourth
            // argument.
            _messages.Add("4.1059", new ErrMessage("Code 4.1059. Failed to retrieve client connection stream (ping failure).", "SocketServer - SendPing()", false, "", "4.1059"));
            // Both labels are fixed words here, and the longer text ends with a trailing space.
            _messages.Add("4.1123", new ErrMessage("Code 4.1123. External messsage: ", "PLACEHOLDER", true, "PLACEHOLDER", "4.1123"));
            //file transfer errors
            _messages.Add("4.1214", new ErrMessage("Code 4.1214. Failed to start TortaNex file transfer server.", "FileServer - StartServerThread()", true, "Failed to start game file system.", "4.1214"));
            // "4.1280" and "8.1280" (in the Ion2 section) are different keys because the whole
            // string is compared, not just the part after the dot.
            _messages.Add("4.1280", new ErrMessage("Code 4.1280. Failed to maintain file transfer server.", "FileServer - StartServerThread()", true, "Failed to maintain file transfer system.", "4.1280"));
            // The three entries from 4.1214 to 4.1284 share one source label.
            _messages.Add("4.1284", new ErrMessage("Code 4.1284. Error occured during file server operations.", "FileServer - StartServerThread()", true, "Failed during file transfer.", "4.1284"));

            // The source label includes a parenthesised note; it is plain stored text.
            _messages.Add("4.1297", new ErrMessage("Code 4.1297. Error while handling clients within the file server.", "FileServer - HandleClients (nre 2)", true, "Failed to handle connections within the file system.", "4.1297"));
            // Same longer text as 4.1297. It differs in its third argument, its fourth argument
            // and its key.
            _messages.Add("4.1301", new ErrMessage("Code 4.1301. Error while handling clients within the file server.", "FileServer - HandleClients()", false, "Error handling connections with the file system.", "4.1301"));
            #endregion SocketServer & FileServer Errors

            #region ServerComms
            // Prefix 5 is used only by this section's two entries.
            _messages.Add("5.330", new ErrMessage("Code 5.330. Failed to authenticate with server. Attempting offline authentiation.", "ServerComms - AuthenticateWithServer", true, "Failed system authentication.", "5.330"));

            // The source label differs slightly from 5.330's although both sit in the same
            // section; labels are not matched against anything.
            _messages.Add("5.342", new ErrMessage("Code 5.342. Failed to open connection to authentication server. Attempting offline authentication.", "ServerComms - AuthenticationWithServer", true, "Failed to connect to authentication server.", "5.342"));
            #endregion ServerComms

            #region FileHelper
            //filehelper
            _messages.Add("7.336", new ErrMessage("Error code 7.336. Failed to copy dependency file: ", "FileHelper - ImportOneFile()", true, "Failed dependency file check.", "7.336"));
            #endregion FileHelper

            #region DSP2Handler
            // The text ends in "Target path: ", an open label.
            _messages.Add("8.61", new ErrMessage("Code 8.61. DSP DLL file not found. Target path: ", "Dsp2Handler - Instaniate Object()", true, "Failed to find required DSP2/DSP2.5 files.", "8.61"));
            // The source labels in this section are written in several styles. They are not
            // normalised or compared.
            _messages.Add("8.93", new ErrMessage("Code 8.93. Error while trying to initialize DSP: ", "Dsp2Handler-Initialize()", true, "Failed to initialize DSP2/DSP2.5.", "8.93"));
            // Sits between 8.93 and 8.107, which share a source label and fourth argument.
            _messages.Add("8.103", new ErrMessage("Code 8.103. Unable to access components for DSP initialization.", "DSP2Handler - Initialize()", true, "Failed to access requried files for DSP2/DSP2.5.", "8.103"));
            // Shares its source label and fourth argument with 8.93.
            _messages.Add("8.107", new ErrMessage("Code 8.107. Failed to initialize DSP. Details: ", "Dsp2Handler-Initialize()", true, "Failed to initialize DSP2/DSP2.5.", "8.107"));
            // Follows the "Details: " ending pattern used across this section.
            _messages.Add("8.132", new ErrMessage("Code 8.132. Failed to shutdown DSP. Details: ", "Dsp2Handler-Shutdown()", true, "Failed to shutdown/disconnect DSP2/DSP2.5.", "8.132"));
            // Keys are not checked for numeric order, so 8.173 after 8.154's neighbour 8.132 is
            // only a listing convention.
            _messages.Add("8.173", new ErrMessage("Code 8.173. Attempted to start ball detection loop within DSP while detection is already running.", "Dsp2Handler-StartWaitForShot()", true, "Duplicate DSP detection loop caught.", "8.173"));
            // Uses a different source label from 8.221 below, which names the matching stop
            // operation.
            _messages.Add("8.189", new ErrMessage("Code 8.189. Failed to start waiting for shot with DSP. Details: ", "Dsp2Handler-StartWaitingForShot()", true, "DSP2/DSP2.5 failed to begin shot detection.", "8.189"));
            // Pairs with 8.189: similar wording, separate key.
            _messages.Add("8.221", new ErrMessage("Code 8.221. Failed to stop waiting for shot for DSP. Details: ", "Dsp2Handler-StopWaitingForShot()", true, "DSP2/DSP2.5 failed to pause shot detection.", "8.221"));

            // This entry and 8.276 form a get/set pair with distinct keys.
            _messages.Add("8.248", new ErrMessage("Code 8.248. Failed to get ball size for DSP. Details: ", "Dsp2Handler-GetBallSize()", true, "Failed to retrieve system ball size value from DSP2/DSP2.5.", "8.248"));
            // Second of the get/set pair that starts at 8.248.
            _messages.Add("8.276", new ErrMessage("Code 8.276. Failed to set ball size for DSP. Details: ", "Dsp2Handler-SetBallSize()", true, "Failed to set system ball size for DSP2/DSP2.5.", "8.276"));

            // Unlike its neighbours, this longer text does not end with "Details: ".
            _messages.Add("8.312", new ErrMessage("Code 8.312. Failed to trigger DSP log save.", "Dsp2Handler - FlushDspLogs()", true, "Failed to save DSP logs.", "8.312"));
            // Same "Details: " ending as the other get entries in this section.
            _messages.Add("8.329", new ErrMessage("Code 8.329. Failed to get version info for DSP. Details: ", "Dsp2Handler-GetVersionInfo()", true, "Failed to get version info for DSP2/DSP2.5.", "8.329"));
            // Ends with "Details: " like the entry above it.
            _messages.Add("8.361", new ErrMessage("Code 8.361. Failed to get layout for DSP. Details: ", "Dsp2Handler-GetLayout()", true, "Failed to get layout configuration for DSP2/DSP2.5.", "8.361"));
            // The source label is a fixed word, and the text ends in an open label.
            _messages.Add("8.372", new ErrMessage("Code 8.372. DSP error: ", "PLACEHOLDER", true, "DSP2/DSP2.5 error.", "8.372"));
            // Stored text only; the message content has no effect on how the entry is looked up.
            _messages.Add("8.379", new ErrMessage("Code 8.379. Attempted to validate DSP is initialized and system is not.", "Dsp2Handler-CheckIfInit()", true, "Failed to validate DSP initialization state.", "8.379"));
            // Shares its fourth-argument wording pattern with 8.999 in the Ion2 section, but the
            // two are separate keys.
            _messages.Add("8.400", new ErrMessage("Code 8.400. Failed to get find ball state from DSP.", "Dsp2Handler-GetFindBallState()", true, "Failed to validate shot detection state for DSP2/DSP2.5.", "8.400"));
            // This entry and 8.459 form a pair of callback entries with distinct keys.
            _messages.Add("8.432", new ErrMessage("Code 8.432. Failed to catch ball callback data from DSP.", "Dsp2Handler-OnBallCallBack()", true, "Failed to handle DSP2/DSP2.5 shot data.", "8.432"));
            // Second of the callback pair that starts at 8.432.
            _messages.Add("8.459", new ErrMessage("Code 8.459. Failed to catch bounceback data from DSP.", "Dsp2Handler-OnBounceBackCallback()", true, "Failed to catch bounceback shot data from DSP2/DSP2.5.", "8.459"));

            // Its source label names a different component from the rest of this section. Labels
            // are free text and are not checked.
            _messages.Add("8.462", new ErrMessage("Code 8.462. Connection to DSP interrupted. Attempting to reconnect.", "SocketServer - AttemptReconnection()", true, "DSP connection interruption. Attempting to reconnect.", "8.462"));
            // This entry and 8.479 share a source label and a fourth argument; only the key and
            // the longer text differ.
            _messages.Add("8.474", new ErrMessage("Code 8.474. Unable to acces hardware for DSP to retrieve last DLL error.", "Dsp2Handler-GetLastDLLError()", true, "Unable to read last error from DSP hardware.", "8.474"));
            // Second of the pair that starts at 8.474.
            _messages.Add("8.479", new ErrMessage("Code 8.479. Failed to get last DLL error for DSP.", "Dsp2Handler-GetLastDLLError()", true, "Unable to read last error from DSP hardware.", "8.479"));
            // The five entries from 8.548 to 8.533 share the method name in their source labels
            // but are written in several styles.
            _messages.Add("8.548", new ErrMessage("Code 8.548. Tracking system is not initialized or system is already waiting for a shot.", "Dsp2Handler - OnBallDataAvailable()", true, "Failed to start tracking DSP.", "8.548"));
            // Its longer text is the shortest in this group.
            _messages.Add("8.554", new ErrMessage("Code 8.554. System is not initialized.", "Dsp2Handler - OnBallDataAvailable()", true, "DSP System not initialized.", "8.554"));
            // The longer text ends in "Result: ", an open label.
            _messages.Add("8.559", new ErrMessage("Code 8.559. Abnormal DSP start tracking return value. Result: ", "Dsp2Handler - OnBallDataAvailable()", true, "DSP failed to start tracking.", "8.559"));
            // Added after 8.559 although its number is lower. Order has no effect on lookup.
            _messages.Add("8.529", new ErrMessage("Code 8.529. Failed to process DSP shot data trigger.", "ds2phandler-OnBallDataAvailable()", true, "Received blank or corrupt shot data from DSP2/DSP2.5.", "8.529"));
            // Shares its method name with the entries above it; only the key distinguishes them in
            // the table.
            _messages.Add("8.533", new ErrMessage("Code 8.533. Failed to trigger ball data available DSP.", "Dsp2Handler-OnBallDataAvailable()", true, "Failed to trigger shot data from DSP2/DSP2.5.", "8.533"));
            // Last entry in this section.
            _messages.Add("8.600", new ErrMessage("Code 8.600. Failed to trigger bounce back data available DSP.", "Dsp2Handler-OnBounceBackDataAvailable()", true, "Failed to trigger bounceback shot data from DSP2/DSP2.5.", "8.600"));
            #endregion DSP2Handler

            #region LinescanHandler
            // 8.667 and 8.668 are consecutive key strings, but nothing treats neighbouring codes
            // as related.
            _messages.Add("8.667", new ErrMessage("Code 8.667. Linescan initialization error. Details: ", "LinescanHandler - Initialize()", true, "Failed to initialize Linescan cameras.", "8.667"));
            // Second of the consecutive pair that starts at 8.667.
            _messages.Add("8.668", new ErrMessage("Code 8.668. Linescan shutdown error. Details: ", "LinescanHandler - Shutdown()", true, "Failed to shutdown Linescan cameras.", "8.668"));

            // The source label is a fixed word and the text ends in an open label.
            _messages.Add("8.756", new ErrMessage("Code 8.756. Linescan error. Details: ", "PLACEHOLDER", true, "Linescan error.", "8.756"));
            #endregion LinescanHandler

            #region Ion2Handler
            // The source labels in this section mix several prefixes; they are stored without
            // checking.
            _messages.Add("8.885", new ErrMessage("Code 8.885. Failed to establish Ion2 handler. Details: ", "ion2-Ion2Handler()", true, "Failed to establish Ion2 handler.", "8.885"));
            // This is the only entry in this section whose text does not describe a failure.
            _messages.Add("8.897", new ErrMessage("Code 8.897. Ion2 camera already initialized.", "Ion2Handler - Initialize()", true, "Ion2 camera is already initialized.", "8.897"));
            // Shares its fourth argument with 8.931.
            _messages.Add("8.915", new ErrMessage("Code 8.915. Failed to initialize Ion2 hardware. Details: ", "Ion2Hadler - Initialize()", true, "Failed to initialize Ion2 camera.", "8.915"));
            // Second of the pair that shares a fourth argument with 8.915.
            _messages.Add("8.931", new ErrMessage("Code 8.931. Failed to initialize Ion2 camera. Details: ", "ion2-Initialize()", true, "Failed to initialize Ion2 camera.", "8.931"));
            // Follows the "Details: " ending pattern.
            _messages.Add("8.957", new ErrMessage("Code 8.957. Failed to shutdown Ion2 camera. Details: ", "ion2-Shutdown()", true, "Failed to shutdown/disconnect Ion2 camera.", "8.957"));

            // The two entries from 8.983 to 8.999 end in "Details: ".
            _messages.Add("8.983", new ErrMessage("Code 8.983. Failed to set player handedness for Ion2. Details: ", "ion2-SetCameraForPlayerHanded()", true, "Failed to set player handedness for Ion2.", "8.983"));
            // Second of the pair that starts at 8.983.
            _messages.Add("8.999", new ErrMessage("Code 8.999. Failed to validate ball ready state for Ion2. Details: ", "ion2-IsBallReady()", true, "Failed to validate shot detection state for Ion2.", "8.999"));
            // From here to 8.1407 the longer texts have no open label.
            _messages.Add("8.1030", new ErrMessage("Code 8.1030. Failed to send shot detected trigger into Ion2.", "ion2-ShotDetected()", true, "Failed to trigger shot information for Ion2.", "8.1030"));
            // The longer text names the operation twice.
            _messages.Add("8.1046", new ErrMessage("Code 8.1046. Failed to get GetTargetLineOffset from Ion2.", "ion2-GetTargetLineOffset()", true, "Failed to get targetline offset from Ion2.", "8.1046"));
            // Plain stored text with no open label.
            _messages.Add("8.1062", new ErrMessage("Code 8.1062. Failed to send SetCurrentClub into Ion2.", "ion2-SetCurrentClub()", true, "Failed to set current club for Ion2.", "8.1062"));
            // Same pattern as the entries around it.
            _messages.Add("8.1084", new ErrMessage("Code 8.1084. Failed to TriggerEmptyData for Ion2.", "ion2-TriggerEmptyData()", true, "Failed to trigger simulated camera data for Ion2.", "8.1084"));
            // Paired in wording with 8.1175.
            _messages.Add("8.1141", new ErrMessage("Code 8.1141. Failed to InitializeIonPutting for Ion2.", "ion2-InitializeIonPutting()", true, "Failed to trigger ion putting mode for Ion2.", "8.1141"));
            // Second of the pair that starts at 8.1141.
            _messages.Add("8.1175", new ErrMessage("Code 8.1175. Failed to EnableIonPuttingCam for Ion2.", "ion2-EnableIonPuttingCam()", true, "Failed to enable ion putting mode for Ion2.", "8.1175"));
            // The source label names a watcher method.
            _messages.Add("8.1233", new ErrMessage("Code 8.1233. Failed to start WatchForBallDetectionStatusChange thread.", "ion2-WatchForBallDetectionStatusChange()", true, "Failed to start ball detection for Ion2.", "8.1233"));
            // See 4.1280: the same digits after the dot, but a different key.
            _messages.Add("8.1280", new ErrMessage("Code 8.1280. Failed to GetErrorString for Ion2.", "ion2-GetErrorString()", true, "Failed to retrieve last error from Ion2.", "8.1280"));
            // Shares its fourth-argument wording with 8.1030 in style only.
            _messages.Add("8.1351", new ErrMessage("Code 8.1351. Failed to trigger OnSpinCallBack for Ion2.", "ion2-OnSpinCallback()", true, "Failed to trigger shot data from Ion2.", "8.1351"));
            // Last entry in this section.
            _messages.Add("8.1407", new ErrMessage("Code 8.1407. Failed to trigger IonPuttingCallBack for Ion2.", "ion2-OnIonPuttingCallback()", true, "Failed to trigger Ion2 putting data.", "8.1407"));

            #endregion Ion2Handler

            #region Ion3Handler
            // Like the entries below it, this text ends in a full stop with no open label.
            _messages.Add("8.1520", new ErrMessage("Code 8.1520. Failed to create handler for Ion2.5/3.", "ion3-Ion3Handler()", true, "Failed to create Ion2.5/Ion3 connection.", "8.1520"));
            // The source label contains a space after the dash. It is stored exactly as written.
            _messages.Add("8.1538", new ErrMessage("Code 8.1538. Failed to initialize Ion2.5/3.", "ion3- Initialize()", true, "Failed to initialize Ion2.5/Ion3.", "8.1538"));
            // Plain stored entry.
            _messages.Add("8.1558", new ErrMessage("Code 8.1558. Failed to shutdown Ion2.5/3.", "ion3-Shutdown()", true, "Failed to shutdown Ion2.5/Ion3.", "8.1558"));
            // This entry and 8.1591 form a start/stop pair with distinct keys.
            _messages.Add("8.1576", new ErrMessage("Code 8.1576. Failed to start looking for ball for Ion2.5/3.", "ion3-StartLookingForBall()", true, "Failed to start ball detection for Ion2.5/Ion3.", "8.1576"));
            // Second of the start/stop pair that starts at 8.1576.
            _messages.Add("8.1591", new ErrMessage("Code 8.1591. Failed to stop looking for ball for Ion2.5/3.", "ion3-StopLookingForBall()", true, "Failed to stop ball detection for Ion2.5/Ion3.", "8.1591"));
            // Plain stored entry.
            _messages.Add("8.1605", new ErrMessage("Code 8.1605. Failed to set golfer hand for Ion2.5/3.", "ion3-SetGolferHand()", true, "Failed to set golfer handedness for Ion2.5/Ion3.", "8.1605"));
            // Plain stored entry.
            _messages.Add("8.1648", new ErrMessage("Code 8.1648. Failed to send shot detected to Ion2.5/3.", "ion3-ShotDetected()", true, "Failed to send shot trigger to Ion2.5/Ion3.", "8.1648"));
            // Its source label has no parentheses, unlike most of this section.
            _messages.Add("8.1678", new ErrMessage("Code 8.1678. Failed to send/save ShotComplete to Ion2.5/3.", "ion3Handler-ShotCompleted", true, "Failed to trigger shot complete data for Ion2.5/Ion3.", "8.1678"));
            // Plain stored entry.
            _messages.Add("8.1704", new ErrMessage("Code 8.1704. Failed to set ion putting mode for Ion2.5/3.", "ion3-IonPuttingMode()", true, "Failed to set ion putting mode for Ion2.5/Ion3.", "8.1704"));
            // Plain stored entry.
            _messages.Add("8.1717", new ErrMessage("Code 8.1717. Failed to set Ion3 LED state.", "ion3-SetLEDState()", true, "Failed to set Ion3 LED state.", "8.1717"));
            // This entry and 8.1744 and 8.1758 follow the same get pattern.
            _messages.Add("8.1729", new ErrMessage("Code 8.1729. Failed to get last shot result for Ion2.5/3.", "ion3-GetLastResult()", true, "Failed to retrieve last shot data for Ion2.5/Ion3.", "8.1729"));
            // Same get pattern as 8.1729.
            _messages.Add("8.1744", new ErrMessage("Code 8.1744. Failed to get find ball result for Ion2.5/3.", "ion3-GetBallFindResult()", true, "Failed to retrieve ball detection status from Ion2.5/Ion3.", "8.1744"));
            // Same get pattern as 8.1729.
            _messages.Add("8.1758", new ErrMessage("Code 8.1758. Failed to get target line offset for Ion2.5/3.", "ion3-GetTargetLineOffset()", true, "Failed to get targetline offset from Ion2.5/Ion3.", "8.1758"));
            // Plain stored entry.
            _messages.Add("8.1777", new ErrMessage("Code 8.1777. Failed to trigger empty data for Ion2.5/3.", "ion3-TriggerEmptyData()", true, "Failed to trigger simulated data for Ion2.5/Ion3.", "8.1777"));

            // Plain stored entry.
            _messages.Add("8.1839", new ErrMessage("Code 8.1839. Failed to get last error from Ion2.5/3.", "ion3-GetLastError()", true, "Failed to retrieve last internal Ion2.5/3 error.", "8.1839"));
            // Plain stored entry.
            _messages.Add("8.1867", new ErrMessage("Code 8.1867. Failed to save swing data for Ion2.5/3.", "ion3-SaveLastShot()", true, "Failed to save last shot data from Ion2.5/Ion3.", "8.1867"));
            // Plain stored entry.
            _messages.Add("8.2078", new ErrMessage("Code 8.2078. Failed to process result from Ion2.5/3.", "ion3-OnResultReady()", true, "Failed to process shot data results for Ion2.5/Ion3.", "8.2078"));
            // This entry and 8.2174 share their source label and fourth argument. Only the longer
            // text and the key differ.
            _messages.Add("8.2170", new ErrMessage("Code 8.2170. System failed while watching for ball change status. Unable to access hardware.", "ion3-WatchForBallStatusChange()", true, "Failed during ball detection handling for Ion2.5/Ion3.", "8.2170"));
            // Second of the pair that starts at 8.2170.
            _messages.Add("8.2174", new ErrMessage("Code 8.2174. System failed while watching for ball change status.", "ion3-WatchForBallStatusChange()", true, "Failed during ball detection handling for Ion2.5/Ion3.", "8.2174"));
            #endregion Ion3Handler

            #region Log
            //database/SQL log
            _messages.Add("9.110", new ErrMessage("Code 9.110. SQLite access error. Unable to write to log file.", "SQLLog - Exe()", false, "Failed to access logs.", "9.110"));

            // Both log entries pass false as the third argument and share their fourth argument.
            _messages.Add("9.170", new ErrMessage("Code 9.170. Failed to create or connect to log file.", "SQLLog - EstablishDB()", false, "Failed to access logs.", "9.170"));
            #endregion Log
            #region ThreeDLL
            // 3D Logs
            _messages.Add("10.254", new ErrMessage("Code 10.254. Failed to initialize Ion3 hardware. Details:", "Ion3DLL - Initialize", false, "Failed to initialize Ion3 hardware.", "10.254"));
            // 10.254 just above passes false while this and the rest of the section pass true. The
            // value is only stored here.
            _messages.Add("10.269", new ErrMessage("Code 10.269. Failed to close connection to Ion2.5/3 hardware.", "Ion3DLL - Close()", true, "Failed to close Ion2.5/3 connection.", "10.269"));
            // Plain stored entry.
            _messages.Add("10.282", new ErrMessage("Code 10.282. Failed to set Ion2.5/3 in-game status.", "Ion3DLL - InGame()", true, "Failed to set Ion in-game status.", "10.282"));
            // The source label is stored exactly as written.
            _messages.Add("10.293", new ErrMessage("Code 10.293. Failed to trigger ball detection loop within Ion2.5/3.", "Ion3DLL - StartLookingForBal()", true, "Failed to trigger start looking thread.", "10.293"));
            // Paired with 10.293 as start and stop.
            _messages.Add("10.304", new ErrMessage("Code 10.304. Failed to halt ball detection loop within Ion2.5/3.", "Ion3DLL - StopLookingForBall()", true, "Failed to halt ball detection loop.", "10.304"));
            // Shares the method name in its source label with 10.326 but is a separate key.
            _messages.Add("10.307", new ErrMessage("Code 10.307. Error receiving Ion3 results. Details: ", "Ion3DLL - ShotDetected", true, "Failed to receive Ion3 shot results.", "10.307"));
            // Plain stored entry.
            _messages.Add("10.315", new ErrMessage("Code 10.315. Failed to set golfer handedness within Ion2.5/3.", "Ion3DLL - SetGolferHand()", true, "Failed to set golfer handedness.", "10.315"));
            // See 10.307 for the shared method name.
            _messages.Add("10.326", new ErrMessage("Code 10.326. Failed to trigger shot detected within Ion2.5/3 hardware.", "Ion3DLL - ShotDetected()", true, "Failed to trigger shot detected within Ion2.5/3.", "10.326"));
            // This entry and 10.379 have identical longer text and are told apart only by key,
            // label and fourth argument.
            _messages.Add("10.367", new ErrMessage("Code 10.367. Failed to send additional post shot data into Ion2.5/3.", "Ion3DLL - SendPostShotDistanceData()", true, "Failed to trigger post shot data.", "10.367"));
            // Second of the pair that starts at 10.367.
            _messages.Add("10.379", new ErrMessage("Code 10.379. Failed to send additional post shot data into Ion2.5/3.", "Ion3DLL - SendAdditionalPostShotData()", true, "Failed to send additional post shot data.", "10.379"));
            // Plain stored entry.
            _messages.Add("10.391", new ErrMessage("Code 10.391. Failed to send spin values from game into Ion2.5/3 hardware.", "Ion3DLL - SendSpinValuesFromGame()", true, "Failed to send spin values into game.", "10.391"));
            // Plain stored entry.
            _messages.Add("10.412", new ErrMessage("Code 10.412. Failed to set putting mode for Ion2.5/3.", "Ion3DLL - SetPuttingMode()", true, "Failed to set putting mode.", "10.412"));
            // Plain stored entry.
            _messages.Add("10.424", new ErrMessage("Code 10.424. Failed to toggle Ion3 LED state.", "Ion3DLL - SetLed()", true, "Failed to toggle Ion3 LED state.", "10.424"));
            // Plain stored entry.
            _messages.Add("10.437", new ErrMessage("Code 10.437. Unable to retrieve camera ready state.", "Ion3DLL - IsCameraReady()", true, "Failed to detect camera ready state.", "10.437"));
            // Plain stored entry.
            _messages.Add("10.451", new ErrMessage("Code 10.451. Failed to get number of cameras from Ion2.5/3.", "Ion3DLL - GetNumberOfCameras()", true, "Failed to retrieve number of cameras from hardware.", "10.451"));
            // Plain stored entry.
            _messages.Add("10.476", new ErrMessage("Code 10.476. Failed to retrieve last shot result data from Ion2.5/3.", "Ion3DLL - GetLastResult()", true, "Failed to retrieve last shot result data from Ion camera.", "10.476"));
            // Plain stored entry.
            _messages.Add("10.491", new ErrMessage("Code 10.491. Failed to get last ball status result.", "Ion3DLL - GetBallFindResult()", true, "Failed to get latest ball status from Ion camera.", "10.491"));
            // Plain stored entry.
            _messages.Add("10.505", new ErrMessage("Code 10.505. Failed to get latest target line offset from Ion2.5/3.", "Ion3DLL - GetTargetLineOffset()", true, "Failed to retrieve target line offset.", "10.505"));
            // Plain stored entry.
            _messages.Add("10.519", new ErrMessage("Code 10.519. Failed to retrieve last error code from Ion2.5/3.", "Ion3DLL - GetLastErrorCode()", true, "Failed to retrieve Ion error code.", "10.519"));
            // Plain stored entry.
            _messages.Add("10.533", new ErrMessage("Code 10.533. Failed to trigger Ion2.5/3 camera to save last shot data to disk.", "Ion3DLL - SaveCameraFrameBufferToDisk()", true, "Failed to save Ion shot data to disk.", "10.533"));
            // Plain stored entry.
            _messages.Add("10.547", new ErrMessage("Code 10.547. Failed to detect results status from Ion2.5/3.", "Ion3DLL - IsResultReady()", true, "Failed to detect result status from Ion2.5/3.", "10.547"));
            // Plain stored entry.
            _messages.Add("10.560", new ErrMessage("Code 10.560. Failed to save Ion2.5/3 camera data.", "Ion3DLL - SaveClearUIEIF()", true, "Failed to save Ion camera data.", "10.560"));
            // Last entry in this section.
            _messages.Add("10.575", new ErrMessage("Code 10.575. Failed to get ball detection status from Ion2.5/3.", "Ion3DLL - GetBallFindStatus()", true, "Failed to get ball detection status from Ion camera.", "10.575"));
            #endregion ThreeDLL

            // sytool db codes
            _messages.Add("11.747", new ErrMessage("Code 11.747. Systool3 values are blank/broken. TortaNex unable to properly initialize.", "Internal Components - TortaNexSettings - PopulateFromSystoolDatabase()", true, "Systool3 values are missing or are invalid.", "11.747"));
            // This entry and 11.747 share their source label and fourth argument, so only the key
            // and the longer text separate them.
            _messages.Add("11.757", new ErrMessage("Code 11.757. Systool3 values are missing or are empty. Input Monitor unable to properly initialize.", "Internal Components - TortaNexSettings - PopulateFromSystoolDatabase()", true, "Systool3 values are missing or are invalid.", "11.757"));

            // managed games
            _messages.Add("12.259", new ErrMessage("Code 12.259. Unable to find managed game. NullRefException on object. Details: ", "ManagedGames - StartTheWatch", true, "Failed to find a managed game.", "12.259"));
            // The two entries from 12.259 to 12.269 share a source label.
            _messages.Add("12.269", new ErrMessage("Code 12.269. Error:", "ManagedGames - StartTheWatch", true, "Failed with a managed game object.", "12.269"));
            // This entry and 12.477 have identical longer text and fourth argument. The key is the
            // only reliable way to tell them apart.
            _messages.Add("12.423", new ErrMessage("Code 12.423. Error: ", "ManageGames - ManageGCS (kill node/simglue)", true, "Error", "12.423"));
            // Last entry added. Any new code goes into this method with a key not used above, or
            // the Add call throws when the list is compiled.
            _messages.Add("12.477", new ErrMessage("Code 12.477. Error: ", "ManageGames - ManageGCR (kill node/simglue)", true, "Error", "12.477"));
        }

        /// <summary>
        /// Returns the stored object on an exact key match. On a miss it builds a new fallback
        /// object on every call, whose last argument is "000", so a non-null code never yields
        /// null. For example, "1.330" returns its compiled entry, while "1.33" or "1.330 " misses,
        /// because there is no partial or trimmed matching. A null code makes the dictionary throw
        /// ArgumentNullException.
        /// </summary>
        public ErrMessage GetMessage(string code)
        {
            // After a JSON load, codes missing from the file miss here even if the compiled list
            // defines them.
            if (!_messages.ContainsKey(code))
            {
                // The fallback text is fixed and the third argument is false, whatever code was
                // requested.
                return new ErrMessage("FAILED MESSAGE RETRIEVAL", "", false, "", "000");
            }
            // Returns the object held in the dictionary rather than building a new one.
            return _messages[code];
        }

        /// <summary>
        /// Writes the current table, compiled or loaded, together with the current version. A file
        /// saved with the default version 1 is not used by the next load: 1 &gt; 1 is false, so the
        /// compiled list is rebuilt. A saved file takes effect only once its Version has been
        /// raised above the version held in memory.
        /// </summary>
        public void SaveMessagesToJson()
        {
            // GetDirectoryName strips the file name. CreateDirectory creates both nested folders
            // when they are missing and does nothing when they exist, so the write below cannot
            // fail for lack of a folder.
            Directory.CreateDirectory(Path.GetDirectoryName(_jsonFile));

            var errorMessagesWrapper = new ErrorMessagesJson();

            // The wrapper receives the dictionary before the version is set; the two are
            // independent properties of the output.
            errorMessagesWrapper.InjectBaseMessages(_messages);
            // Writing the in-memory version keeps the file in step with the comparison
            // LoadFromJson makes.
            errorMessagesWrapper.Version = _internalVersion;

            // Indented output puts one property per line in the saved text.
            var contents = JsonConvert.SerializeObject(errorMessagesWrapper, Formatting.Indented);

            // WriteAllText replaces any existing content in full. Nothing here catches IO errors,
            // so they propagate to the caller.
            File.WriteAllText(_jsonFile, contents);
        }

        /// <summary>
        /// The possible outcomes: if the file is missing, the table is left untouched. If the file
        /// is newer, the table and version are replaced. Otherwise, or on any exception after
        /// reading, the compiled list is rebuilt and the version is left unchanged. Example: a file
        /// with Version 2 against an internal 1 is used, and the internal version becomes 2.
        /// Calling again with the same file compares 2 &gt; 2, which is false, so the compiled list
        /// replaces the file's messages while the version stays 2.
        /// </summary>
        public void LoadFromJson()
        {
            // Lets the method be called when no file exists, leaving the current table as it is.
            if (File.Exists(_jsonFile))
            {
                _logger.LogDebug("External error message repo file exists. Attempting to load error messages from file.");
                // The file is read before the try, so an IO error here is not handled below and
                // reaches the caller, including the constructor.
                var fileContents = File.ReadAllText(_jsonFile);

                try
                {
                    // Json.NET returns null for empty or "null" content. Reading Version below
                    // then throws NullReferenceException, which the catch turns into a
                    // compiled-list rebuild.
                    var errorMessageWrapper = JsonConvert.DeserializeObject<ErrorMessagesJson>(fileContents);

                    // The comparison is strictly greater, so a file whose Version equals the
                    // current version is ignored.
                    if (errorMessageWrapper.Version > _internalVersion)
                    {
                        _logger.LogDebug("External error message version is newer than internal version. Populating error messages from file.");
                        // The file's dictionary replaces the field outright, so entries are not
                        // merged with the compiled list.
                        _messages = errorMessageWrapper.ExtractMessages();
                        // Raising the version means a later save writes this number, and a later
                        // load of the same file no longer counts as newer.
                        _internalVersion = errorMessageWrapper.Version;
                    }
                    else
                    {
                        _logger.LogDebug("External error message version is same or older than internal version. Continuing with internal version.");
                        // CompileMessages clears the current table first, discarding anything
                        // loaded earlier.
                        CompileMessages();
                    }
                }
                catch (Exception ex)
                {
                    // The @ prefix asks logging providers that support message templates to
                    // capture the exception's structure. The two arguments fill the placeholders
                    // in order.
                    _logger.LogError("A(n) {ExceptionType} was caught while loading error messages from json file. Details: {@Exception}", ex.GetType(), ex);
                    // If ExtractMessages throws, the field has not been replaced yet, so the
                    // rebuild starts from whatever table was current.
                    CompileMessages();
                }
            }
        }
    }
}
