using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TortaNex.AutoShooter;
using TortaNex.Messaging.Models;

namespace TortaNex.Ui
{
    // Issue I (#10) writes this form.
    public class FormLite : Form
    {
        public IFullSystemInterface Fsi { get; set; }

        public void NewCSVLogLine(string line) => throw new NotImplementedException("issue I");
        public void DisplayShotInfo(CSVShot shot, int shotNumber, int shotCount) => throw new NotImplementedException("issue I");
        public void ToggleCycleButtonLock(bool unlocked) => throw new NotImplementedException("issue I");
        public void UpdateShotCompleteValues(float carry, float total) => throw new NotImplementedException("issue I");
        public void ReceiveShotsFromCloud(List<ShotMessage> shots) => throw new NotImplementedException("issue I");
    }
}
