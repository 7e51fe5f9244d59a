using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TortaNex.Config;
using TortaNex.Messaging.Models;
using TortaNex.Server;

namespace TortaNex.Ui
{
    // Issue B (#3) writes this form.
    public class MainForm : Form
    {
        public IFullSystemInterface Fsi { get; set; }

        public void UpdateStatus(string status) => throw new NotImplementedException("issue B");
        public void UpdateBallStatus(string status) => throw new NotImplementedException("issue B");
        public void UpdateTrackingMode(string mode) => throw new NotImplementedException("issue B");
        public void SetInitialized(bool initialized) => throw new NotImplementedException("issue B");
        public void SetArmed(bool armed) => throw new NotImplementedException("issue B");
        public void DisableButtons(bool initialize, bool disconnect) => throw new NotImplementedException("issue B");
        public bool CheckUseSimulationTestMode_CB() => throw new NotImplementedException("issue B");
        public bool GetUseValnoLorDirect() => throw new NotImplementedException("issue B");
        public int GetCurrentShotCount() => throw new NotImplementedException("issue B");
        public void UpdateTotalShots(bool increment) => throw new NotImplementedException("issue B");
        public void LogShotMessage(ShotMessage shotMessage, string source) => throw new NotImplementedException("issue B");
        public void LogShotCompleteMessage(ShotCompleteMessage shotComplete, ShotMessage camMessage) => throw new NotImplementedException("issue B");
        public void AddClientToList(IClient client) => throw new NotImplementedException("issue B");
        public void RemoveClientFromList(IClient client) => throw new NotImplementedException("issue B");
        public void SetNodeConnected(bool connected) => throw new NotImplementedException("issue B");
        public void DisplayToast(string title, string text, ToolTipIcon icon, int timeout) => throw new NotImplementedException("issue B");
        public void DisplayTestingModeLabel(bool on) => throw new NotImplementedException("issue B");
        public void DisplayIon3DebugModeLabel(bool on) => throw new NotImplementedException("issue B");
        public void DisplayMessageDebugging(bool on) => throw new NotImplementedException("issue B");
        public void DisplayDebuggingMode(bool on) => throw new NotImplementedException("issue B");
        public void DisplayOutdatedVersionsDialog(List<SoftwareVersionCheckData> softwareRequirements) => throw new NotImplementedException("issue B");
        public void UpdateForcedArmedTriggerToggles() => throw new NotImplementedException("issue B");
        public void ExitApp(bool forceHardKill) => throw new NotImplementedException("issue B");
    }
}
