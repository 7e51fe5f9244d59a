// Stand-in for the Ion3 camera controller (TorbeniaIonCamController.dll), which the core's
// Ion3Wrapper loads by reflection: the global-namespace classes it looks up, with exactly the
// members it calls. No camera is here: like the native stand-in (devices.c), it reads what the
// camera "sees" from the input file named by TORTANEX_DEVICE_INPUT (default
// /tmp/tortanex-device.txt), and writes what the core told it to the same path plus ".ion3.state".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

public class ClubAnalysisResult
{
    public double ClubFacePreImpactAngleDeg;
    public double ClubFacePostImpactAngleDeg;
    public double ClubHeadSpeedKPH;
    public double ClubHeadSpeedMPH;
    public double ClubPathAngleDeg;
    public double BackSpinRPM;
    public double SideSpinRPM;
    public double MeasurementTimeMS;
    public double Putting_BallDirectionAngleDeg;
    public double Putting_BallSpeedMPH;
    public int ClubType;
}

public class TorbeniaIonCamController
{
    private static readonly string InputPath = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORTANEX_DEVICE_INPUT")) ? "/tmp/tortanex-device.txt" : Environment.GetEnvironmentVariable("TORTANEX_DEVICE_INPUT");
    private readonly Dictionary<string, string> _state = new Dictionary<string, string>();
    private ClubAnalysisResult _lastResult;
    private DateTime _resultReadyAt;
    private bool _initialized, _simulation, _injecting, _putting;
    private int _shots;

    public bool Initialize()
    {
        _initialized = true;
        SetState("initialized", "true");
        return true;
    }

    /// <summary>
    /// True once the camera is closed.
    /// </summary>
    public bool Close()
    {
        _initialized = false;
        SetState("initialized", "false");
        return true;
    }

    public void ToggleSimulationMode() => SetState("simulation", (_simulation = !_simulation).ToString());

    public void InGame(bool status) => SetState("in_game", status.ToString());

    public void StartLookingForBall() => SetState("looking", "true");

    public void StopLookingForBall() => SetState("looking", "false");

    public void InjectRandomNewBall() => SetState("injected", (_shots + 1).ToString());

    public void ToggleBallInjection() => _injecting = !_injecting;

    public void SetGolferHand(bool rightHand) => SetState("hand", rightHand ? "right" : "left");

    public void SetLED() => SetState("led", _state.TryGetValue("led", out var led) && led == "on" ? "off" : "on");

    public bool EnableIonPuttingMode() => SetPutting(true);

    public bool DisableIonPuttingMode() => SetPutting(false);

    public bool IsCameraReady() => _initialized;

    public int GetNumberOfCameras() => (int)Input("cameras", 1);

    /// <summary>
    /// The result of a shot is ready 20 ms after the tracks report it.
    /// </summary>
    public void ShotDetected(float launchDirection, float launchAngle, float ballSpeed)
    {
        _resultReadyAt = DateTime.UtcNow.AddMilliseconds(20);
        _lastResult = _putting
            ? new ClubAnalysisResult { Putting_BallDirectionAngleDeg = Input("putt_direction"), Putting_BallSpeedMPH = Input("putt_speed"), ClubType = 18 }
            : new ClubAnalysisResult
            {
                BackSpinRPM = Input("cam_backspin"),
                SideSpinRPM = Input("cam_sidespin"),
                ClubHeadSpeedMPH = Input("club_speed"),
                ClubHeadSpeedKPH = Input("club_speed") * 1.609344,
                ClubFacePreImpactAngleDeg = Input("face_angle"),
                ClubFacePostImpactAngleDeg = Input("face_angle"),
                ClubPathAngleDeg = Input("path_angle"),
                MeasurementTimeMS = 20,
                ClubType = (int)Input("club_type")
            };
    }

    public bool IsResultReady() => _lastResult != null && DateTime.UtcNow >= _resultReadyAt;

    public ClubAnalysisResult GetLastResult() => _lastResult;

    public void SendPostShotDistanceData(float carryDistance, float totalDistance, float a, float b, float c, float d, float distanceToPin) => SetState("carry", carryDistance.ToString(CultureInfo.InvariantCulture));

    public void SendAdditionalPostShotData(double apexInYards, double curveInYards, double airTimeInMilliseconds) => SetState("apex", apexInYards.ToString(CultureInfo.InvariantCulture));

    public void SendSpinValuesFromGame(double backSpinRPM, double sideSpinRPM) => SetState("game_backspin", backSpinRPM.ToString(CultureInfo.InvariantCulture));

    public void ShotComplete() => SetState("shots_completed", (++_shots).ToString());

    /// <summary>
    /// Writes the swing video of the last shot and returns its path.
    /// </summary>
    public string SaveCameraFrameBufferToDisk(string name) => WriteEif($"shot-{_shots + 1}", $"swing video of shot {_shots + 1}: backspin {_lastResult?.BackSpinRPM}, club speed {_lastResult?.ClubHeadSpeedMPH}");

    public string SaveClearUIEIF() => WriteEif("clear-ui", "clear");

    public int GetBallFindStatus()
    {
        // A camera answers at its frame rate, not at once.
        Thread.Sleep(10);
        return _injecting ? 1 : (int)Input("ball");
    }

    public float GetTargetLineOffset() => (float)Input("target_offset");

    public int GetLastErrorCode() => 0;

    private bool SetPutting(bool on)
    {
        _putting = on;
        SetState("putting", on ? "on" : "off");
        return true;
    }

    private static double Input(string key, double fallback = 0)
    {
        try
        {
            string text;
            using (var reader = new StreamReader(new FileStream(InputPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                text = reader.ReadToEnd();
            }

            var line = text.Split('\n').Select(l => l.Split('=')).LastOrDefault(p => p.Length == 2 && p[0].Trim() == key);
            return line != null ? double.Parse(line[1].Trim(), CultureInfo.InvariantCulture) : fallback;
        }
        catch (IOException)
        {
            return fallback;
        }
    }

    private string WriteEif(string name, string contents)
    {
        var folder = Path.Combine(Path.GetTempPath(), "tortanex-ion3");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name + ".eif");
        File.WriteAllText(path, contents);
        return path;
    }

    private void SetState(string key, string value)
    {
        lock (_state)
        {
            _state[key] = value;
            using var writer = new StreamWriter(new FileStream(InputPath + ".ion3.state", FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete));
            writer.Write(string.Join("\n", _state.Select(s => $"{s.Key}={s.Value}")));
        }
    }
}
