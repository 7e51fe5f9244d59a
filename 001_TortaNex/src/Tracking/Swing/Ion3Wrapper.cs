/*
 * Loads a camera-controller assembly from the working directory at run time and forwards each
 * public call to one controller instance by reflection, looking each method up by name on every
 * call. Initialize must run first, because it fills the assembly, type and instance fields that
 * the other methods read. The forwarding methods catch and log exceptions and return a fallback
 * value such as false, 0, an empty string or a preset enum member, so callers get no exceptions
 * from them. After ShotDetected, a background task polls the controller for its result and raises
 * ResultReady with a copy mapped into the local ClubAnalysisResult type.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Polly;

namespace TortaNex.Tracking.Swing
{
    public class Ion3Wrapper : IDisposable
    {
        /// <summary>
        /// Set by InitializeAssemblies from the DLL path below and cleared by Dispose; the other
        /// fields are read from it.
        /// </summary>
        private Assembly _ion3CamControllerAssembly;
        /// <summary>
        /// Looked up with a name that has no namespace, so Assembly.GetType finds it only if the
        /// type is declared in the global namespace; otherwise it stays null.
        /// </summary>
        private Type _ion3CamControllerType;
        /// <summary>
        /// Read only by GetLastResult, which uses it to pull the result fields by name from the
        /// object the controller returns.
        /// </summary>
        private Type _clubAnalysisResultType;
        /// <summary>
        /// The single controller object that every reflective Invoke targets; it stays null if the
        /// controller type was not found.
        /// </summary>
        private object _ion3CamController;
        /// <summary>
        /// Local copy of the controller's simulation state, needed because the controller only
        /// offers an argument-free toggle. It starts false, so the wrapper assumes standard mode
        /// until ToggleSimulationMode succeeds, and it gates InjectRandomNewBall and
        /// ToggleBallInjection.
        /// </summary>
        private bool _simulationMode;
        /// <summary>
        /// The field initializer runs at construction, so the path uses the working directory at
        /// that moment, not the executable's folder, and later directory changes do not affect it.
        /// </summary>
        private readonly string _ion3CamControllerDllPath = Path.Combine(Directory.GetCurrentDirectory(), "TorbeniaIonCamController.dll");
        /// <summary>
        /// Limit in milliseconds for the poll in ShotDetected; with a 20 ms pause between checks
        /// that allows about ten checks before giving up.
        /// </summary>
        private readonly int _maxResultReadySearchDelay = 200;  //ms

        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Raised from a thread-pool thread inside the task started by ShotDetected, so handlers
        /// cannot assume they run on the thread that reported the shot.
        /// </summary>
        public event ResultReadyHandler ResultReady;
        public delegate void ResultReadyHandler(ClubAnalysisResult result);

        /// <summary>
        /// Only stores dependencies; nothing is loaded until Initialize. The provider is kept so
        /// the controller's constructor arguments can later be resolved from it.
        /// </summary>
        public Ion3Wrapper(IServiceProvider serviceProvider, ILogger<Ion3Wrapper> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        /// <summary>
        /// Loads the DLL and creates the controller. If the type is missing it logs every type name
        /// in the assembly and leaves the instance null, so later forwarding calls fail inside
        /// their try blocks. Exceptions from Assembly.LoadFrom, such as a missing file, are not
        /// caught here and propagate out of Initialize.
        /// </summary>
        private void InitializeAssemblies()
        {
            _logger.LogTrace("InitializeAssemblies called");

            //Dynamically fetch ion3.dll
            _logger.LogDebug("Loading ion3 dll at path {Ion3DllPath}", _ion3CamControllerDllPath);
            _ion3CamControllerAssembly = Assembly.LoadFrom(_ion3CamControllerDllPath);
            _ion3CamControllerType = _ion3CamControllerAssembly.GetType("TorbeniaIonCamController");
            _clubAnalysisResultType = _ion3CamControllerAssembly.GetType("ClubAnalysisResult");

            if (_ion3CamControllerType != null)
            {
                // ActivatorUtilities fills the controller's constructor parameters from the
                // service provider, so the controller may depend on registered services such as
                // loggers.
                _ion3CamController = ActivatorUtilities.CreateInstance(_serviceProvider, _ion3CamControllerType);
            }
            else
            {
                _logger.LogError("Failed to load Ion3 DLL type. Type == 'null'");
                var availableTypes = string.Join(", ", _ion3CamControllerAssembly.GetTypes().Select(t => t.Name));
                _logger.LogError($"Found types are: {availableTypes}");
            }
        }

        /// <summary>
        /// Loads the assembly, then calls the controller's Initialize and returns its bool.
        /// Retry(5) means up to six attempts in total, and only a TargetInvocationException
        /// triggers another attempt, which is how an exception thrown inside the controller arrives
        /// through Invoke. A plain false return is not retried. If every attempt throws, or
        /// anything else fails, the error is logged and false is returned. Each call loads again
        /// and builds a new controller instance.
        /// </summary>
        public bool Initialize()
        {
            InitializeAssemblies();

            var initSuccess = false;
            try
            {
                initSuccess = Policy
                    .Handle<TargetInvocationException>()
                    .Retry(5, (e, retryCount) =>
                    {
                        // Runs before each retry, so with five retries up to five warnings appear
                        // before the final failure reaches the catch below.
                        _logger.LogWarning("A(n) {ExceptionType} was caught while initializing the ion3 controller. Details {@Exception}", e.GetType(), e);
                    }).Execute(() =>
                    {
                        // Type.EmptyTypes selects the parameterless overload, so an Initialize
                        // with other overloads does not make the lookup ambiguous, unlike the
                        // name-only GetMethod calls elsewhere.
                        return (bool)_ion3CamControllerType.GetMethod("Initialize", Type.EmptyTypes).Invoke(_ion3CamController, Array.Empty<object>());
                    });
                
            } catch (Exception ex)
            {
                // Reached with the last TargetInvocationException once the retries are used up, or
                // with a NullReferenceException when the controller type was not found.
                _logger.LogError("A(n) {ExceptionType} was caught while initializing the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }

            return initSuccess;
        }

        /// <summary>
        /// Returns the controller's bool, or false if the call fails. The field references stay in
        /// place; only Dispose clears them.
        /// </summary>
        public bool Close()
        {
            _logger.LogTrace("Close called");

            var closeResult = false;
            try
            {
                closeResult = (bool)_ion3CamControllerType.GetMethod("Close").Invoke(_ion3CamController, Array.Empty<object>());
            } catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'Close' on ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }
            return closeResult;
        }

        /// <summary>
        /// Turns an absolute on/off request into the controller's argument-free toggle. The toggle
        /// is invoked only when the request differs from _simulationMode. Example: with the flag
        /// false, ToggleSimulationMode(true) toggles once and sets the flag to true; a second call
        /// with true only logs that the mode is already active.
        /// </summary>
        public void ToggleSimulationMode(bool enabled)
        {
            _logger.LogTrace("ToggleSimulationMode called with the following args: [enabled: {Enabled}]", enabled);

            if (enabled != _simulationMode)
            {
                try
                {
                    _ion3CamControllerType.GetMethod("ToggleSimulationMode").Invoke(_ion3CamController, Array.Empty<object>());
                    // Assigned after Invoke, so if the toggle throws, the flag still matches the
                    // controller's last known state and a later call will try again.
                    _simulationMode = enabled;
                }
                catch (Exception ex)
                {
                    _logger.LogError("A(n) {ExceptionType} was caught while calling 'ToggleSimulationMode' on ion3 controller. Details: {@Exception}", ex.GetType(), ex);
                }
            }
            else
            {
                var message = enabled ? "Already in simulation mode." : "Already in standard mode.";
                _logger.LogDebug(message);
            }
        }

        /// <summary>
        /// Passes status as the single argument of the controller's InGame; an error is logged and
        /// the game flow goes on.
        /// </summary>
        public void InGame(bool status)
        {
            _logger.LogTrace("InGame called with the following args: [status: {Status}]", status);

            try
            {
                _ion3CamControllerType.GetMethod("InGame").Invoke(_ion3CamController, new object[] { status });
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was caught while calling 'InGame' on ion3 controller. Exception details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Starts the controller's ball search; a failure is only logged, so callers learn nothing
        /// from the return.
        /// </summary>
        public void StartLookingForBall()
        {
            _logger.LogTrace("StartLookingForBall called");

            try
            {
                _ion3CamControllerType.GetMethod("StartLookingForBall").Invoke(_ion3CamController, Array.Empty<object>());
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was while calling 'StartLookingForBall' on ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Counterpart of StartLookingForBall, with the same log-and-continue handling.
        /// </summary>
        public void StopLookingForBall()
        {
            _logger.LogTrace("StopLookingForBall called");

            try
            {
                _ion3CamControllerType.GetMethod("StopLookingForBall").Invoke(_ion3CamController, Array.Empty<object>());
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was while calling 'StopLookingForBall' on ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Outside simulation mode, as tracked by _simulationMode, this returns silently apart from
        /// the trace log.
        /// </summary>
        public void InjectRandomNewBall()
        {
            _logger.LogTrace("InjectRandomBall called");
            if (_simulationMode)
            {
                try
                {
                    _ion3CamControllerType.GetMethod("InjectRandomNewBall").Invoke(_ion3CamController, Array.Empty<object>());
                }
                catch (Exception ex)
                {
                    _logger.LogError("A(n) {ExceptionType} was while calling 'InjectRandomNewBall' on ion3 controller. Details: {@Exception}", ex.GetType(), ex);
                }
            }
        }

        /// <summary>
        /// Gated on _simulationMode like InjectRandomNewBall; the injection state itself lives only
        /// in the controller and is not tracked here.
        /// </summary>
        public void ToggleBallInjection()
        {
            _logger.LogTrace("ToggleBallInjection called");

            if (_simulationMode)
            {
                try
                {
                    _ion3CamControllerType.GetMethod("ToggleBallInjection").Invoke(_ion3CamController, Array.Empty<object>());
                }
                catch (Exception ex)
                {
                    _logger.LogError("A(n) {ExceptionType} was while calling 'ToggleBallInjection' on ion3 controller. Details: {@Exception}", ex.GetType(), ex);
                }
            }
        }

        /// <summary>
        /// Forwards the handedness flag as the controller's single argument.
        /// </summary>
        public void SetGolferHand(bool rightHand)
        {
            _logger.LogTrace("SetGolferHand called with the following args: [rightHand: {RightHand}]", rightHand);

            try
            {
                _ion3CamControllerType.GetMethod("SetGolferHand").Invoke(_ion3CamController, new object[] { rightHand });
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was calling 'SetGolferHand' on ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Forwards the launch values and returns at once; the result arrives later through
        /// ResultReady. The background task checks IsResultReady every 20 ms until it is true or
        /// 200 ms have passed, checks once more, and raises the event only if a result is ready.
        /// Polling runs even when the ShotDetected invoke itself failed. Example: if the result
        /// becomes ready at 50 ms, about three checks fail, the next succeeds and the event fires.
        /// </summary>
        public void ShotDetected(float launchDirection, float launchAngle, float ballSpeed)
        {
            _logger.LogTrace("ShotDetected called with the following args: [launchDirection: {LaunchDirection}, launchAngle: {LaunchAngle}, ballSpeed: {BallSpeed}]", launchDirection, launchAngle, ballSpeed);

            try
            {
                // Arguments are boxed in the order launchDirection, launchAngle, ballSpeed and
                // must match the controller's parameter order.
                _ion3CamControllerType.GetMethod("ShotDetected").Invoke(_ion3CamController, new object[] { launchDirection, launchAngle, ballSpeed });
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was while calling 'ShotDetected' on ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }

            //Checks if 'getLastResult' can be called or not. If not, will wait 200ms and when it checks again it won't be ready.
            var sw = new Stopwatch();
            // Started before Task.Run, so the 200 ms budget also counts the time the task waits to
            // be scheduled.
            sw.Start();
            Task.Run(() =>
            {
                while(!IsResultReady())
                {
                    if(sw.ElapsedMilliseconds >= _maxResultReadySearchDelay)
                    {
                        _logger.LogDebug("ShotDetected timeout reached while waiting for result to be ready");
                        break;
                    }
                    // Blocks the pool thread for each 20 ms pause instead of awaiting.
                    Task.Delay(20).Wait();
                }

                // Checked again after the loop, so a result that turns ready just as the time
                // limit is hit is still delivered, at the cost of one more controller call.
                if(IsResultReady())
                {
                    _logger.LogDebug("ShotDetected result is ready");
                    try
                    {
                        // GetLastResult catches its own errors, so this catch mostly takes
                        // exceptions thrown by ResultReady handlers, which would otherwise be lost
                        // inside the task.
                        ResultReady?.Invoke(GetLastResult());
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("A(n) {ExceptionType} was getting last result from the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
                    }
                }
                else
                {
                    // Only a warning is written in this branch; no event is raised.
                    _logger.LogWarning("ShotDetected result is not ready. Dummy ion data will be generated...");
                }

                sw.Stop();
            });
        }

        /// <summary>
        /// The seven floats are passed by position, so a, b, c and d must stay in the order the
        /// controller's SendPostShotDistanceData expects.
        /// </summary>
        public void SendPostShotDistanceData(float carryDistance, float totalDistance, float a, float b, float c, float d, float distanceToPin)
        {
            _logger.LogTrace("SendPostShotDistanceData called with the following args: [carryDistance: {CarryDistance}, totalDistance: {TotalDistance}, a: {A}, b: {B}, c: {C}, d: {D}, distanceToPin: {DistanceToPin}]",
                carryDistance, totalDistance, a, b, c, d, distanceToPin);

            try
            {
                _ion3CamControllerType.GetMethod("SendPostShotDistanceData").Invoke(_ion3CamController, new object[] { carryDistance, totalDistance, a, b, c, d, distanceToPin });
            } catch (Exception ex) {
                _logger.LogError("A(n) {ExceptionType} was while calling 'SendPostShotDistanceData' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Passes doubles by position: apex, curve, then air time.
        /// </summary>
        public void SendAdditionalPostShotData(double apexInYards, double curveInYards, double airTimeInMilliseconds)
        {
            _logger.LogTrace("SendAdditionalPostShotData called with the following args: [apexInYards: {ApexInYards}, curveInYards: {CurveInYards}, airTimeInMilliseconds: {AirTimeInMilliseconds}]",
                apexInYards, curveInYards, airTimeInMilliseconds);

            try
            {
                _ion3CamControllerType.GetMethod("SendAdditionalPostShotData").Invoke(_ion3CamController, new object[] { apexInYards, curveInYards, airTimeInMilliseconds });
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was while calling 'SendAdditionalPostShotData' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Tells the controller the shot is finished; failures are only logged.
        /// </summary>
        public void ShotComplete()
        {
            _logger.LogTrace("ShotComplete called");

            try
            {
                _ion3CamControllerType.GetMethod("ShotComplete").Invoke(_ion3CamController, Array.Empty<object>());
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was while calling 'ShotComplete' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// Passes back spin then side spin as doubles.
        /// </summary>
        public void SendSpinValuesFromGame(double backSpinRPM, double sideSpinRPM)
        {
            _logger.LogTrace("SendSpinValuesFromGame called with the following args: [backSpinRPM: {BackSpinRPM}, sideSpinRPM: {SideSpinRPM}]", backSpinRPM, sideSpinRPM);

            try
            {
                _ion3CamControllerType.GetMethod("SendSpinValuesFromGame").Invoke(_ion3CamController, new object[] { backSpinRPM, sideSpinRPM });
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was calling 'SendSpinValuesFromGame' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// The controller has no single setter, so the flag chooses between two methods. The
        /// controller's bool is returned, or false when the call throws; no putting state is kept
        /// here.
        /// </summary>
        public bool SetPuttingMode(bool enabled)
        {
            _logger.LogTrace("SetPuttingMode called with the following args: [enabled: {Enabled}]", enabled);

            bool success = false;
            try
            {
                success = enabled ? (bool)_ion3CamControllerType.GetMethod("EnableIonPuttingMode").Invoke(_ion3CamController, Array.Empty<object>()) : (bool)_ion3CamControllerType.GetMethod("DisableIonPuttingMode").Invoke(_ion3CamController, Array.Empty<object>());
            }
            catch (Exception ex)
            {
                // The method name is chosen again only to make the log entry name the call that
                // failed.
                var commandCalled = enabled ? "EnableIonPuttingMode" : "DisableIonPuttingMode";
                _logger.LogError("A(n) {ExceptionType} was while calling '{CommandCalled}' on the ion3 controller. Details: {@Exception}", ex.GetType(), commandCalled, ex);
            }

            return success;
        }

        /// <summary>
        /// Forwards to the controller's parameterless SetLED; any exception is logged and
        /// swallowed.
        /// </summary>
        public void SetLED(bool on)
        {
            _logger.LogTrace("SetLED called with the following args: [on: {On}]", on);

            try
            {
                _ion3CamControllerType.GetMethod("SetLED").Invoke(_ion3CamController, Array.Empty<object>());
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was while calling 'SetLED' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }
        }

        /// <summary>
        /// false is returned both for a camera that is not ready and for a failed call, so callers
        /// cannot tell them apart from this value.
        /// </summary>
        public bool IsCameraReady()
        {
            _logger.LogTrace("IsCameraReady called");

            bool success = false;
            try
            {
                success = (bool)_ion3CamControllerType.GetMethod("IsCameraReady").Invoke(_ion3CamController, Array.Empty<object>());
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was while calling 'IsCameraReady' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }

            return success;
        }

        /// <summary>
        /// Returns 0 on failure, the same value as a controller that reports no cameras.
        /// </summary>
        public int GetNumberOfCameras()
        {
            _logger.LogTrace("GetNumberOfCameras called");

            int numberOfCameras = 0;
            try
            {
                numberOfCameras = (int)_ion3CamControllerType.GetMethod("GetNumberOfCameras").Invoke(_ion3CamController, Array.Empty<object>());
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was while calling 'GetNumberOfCameras' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }

            return numberOfCameras;
        }

        /// <summary>
        /// Copies the controller's result into a new local ClubAnalysisResult by reading public
        /// fields by name. Each field is unboxed as double, so a field of another type throws, the
        /// copy stops, and the fields after it keep their defaults. A new instance is returned even
        /// when there is no result or the call fails, so callers never get null.
        /// </summary>
        public ClubAnalysisResult GetLastResult()
        {
            _logger.LogTrace("GetLastResult called");

            ClubAnalysisResult clubAnalysisResult = new ClubAnalysisResult();
            try
            {
                // null as the argument array is accepted by Invoke for a parameterless method,
                // just as the empty arrays used elsewhere are.
                var lastResult = _ion3CamControllerType.GetMethod("GetLastResult").Invoke(_ion3CamController, null);
                if(lastResult != null)
                {
                    _logger.LogDebug("GetLastResult lastResult detected");
                    // An unboxing cast needs the boxed value to be exactly a double; a float field
                    // would throw InvalidCastException at this point.
                    clubAnalysisResult.BackSpinRPM = (double)_clubAnalysisResultType.GetField("BackSpinRPM").GetValue(lastResult);
                    clubAnalysisResult.ClubFacePostImpactAngleDeg = (double)_clubAnalysisResultType.GetField("ClubFacePostImpactAngleDeg").GetValue(lastResult);
                    clubAnalysisResult.ClubFacePreImpactAngleDeg = (double)_clubAnalysisResultType.GetField("ClubFacePreImpactAngleDeg").GetValue(lastResult);
                    clubAnalysisResult.ClubHeadSpeedKPH = (double)_clubAnalysisResultType.GetField("ClubHeadSpeedKPH").GetValue(lastResult);
                    clubAnalysisResult.ClubHeadSpeedMPH = (double)_clubAnalysisResultType.GetField("ClubHeadSpeedMPH").GetValue(lastResult);
                    clubAnalysisResult.ClubPathAngleDeg = (double)_clubAnalysisResultType.GetField("ClubPathAngleDeg").GetValue(lastResult);
                    clubAnalysisResult.MeasurementTimeMS = (double)_clubAnalysisResultType.GetField("MeasurementTimeMS").GetValue(lastResult);
                    clubAnalysisResult.Putting_BallDirectionAngleDeg = (double)_clubAnalysisResultType.GetField("Putting_BallDirectionAngleDeg").GetValue(lastResult);
                    clubAnalysisResult.Putting_BallSpeedMPH = (double)_clubAnalysisResultType.GetField("Putting_BallSpeedMPH").GetValue(lastResult);
                    clubAnalysisResult.SideSpinRPM = (double)_clubAnalysisResultType.GetField("SideSpinRPM").GetValue(lastResult);
                    // Read as object first so that a null value can be logged rather than failing
                    // the unboxing cast.
                    var clubType = _clubAnalysisResultType.GetField("ClubType").GetValue(lastResult);
                    if(clubType != null)
                    {
                        clubAnalysisResult.ClubType = (GolfClubType)clubType;
                    }
                    else
                    {
                        _logger.LogWarning("GetLastResult 'ClubType' is not detected");
                    }
                }
                else
                {
                    _logger.LogWarning("GetLastResult lastResult not detected");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was while either calling 'GetLastResult' on the ion3 controller or parsing the returned result. Details: {@Exception}", ex.GetType(), ex);
            }
            // Runs after the catch too, so a failed read logs the default-valued object that is
            // about to be returned.
            _logger.LogDebug("GetLastResult result is: " + JsonConvert.SerializeObject(clubAnalysisResult));
            return clubAnalysisResult;
        }

        /// <summary>
        /// Makes the same controller call as GetBallFindStatus below and returns PLACEHOLDER_FRESH
        /// if it throws.
        /// </summary>
        public BallFindResult GetBallFindResult()
        {
            _logger.LogTrace("GetBallFindResult called");

            var ballFindResult = BallFindResult.PLACEHOLDER_FRESH;

            try
            {
                ballFindResult = (BallFindResult)_ion3CamControllerType.GetMethod("GetBallFindStatus").Invoke(_ion3CamController, Array.Empty<object>());
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was while calling 'GetBallFindStatus' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }

            return ballFindResult;
        }

        /// <summary>
        /// Returns 0.0f on failure, the same value as a true zero offset.
        /// </summary>
        public float GetTargetLineOffset()
        {
            _logger.LogTrace("GetTargetLineOffset called");

            var targetLineOffset = 0.0f;

            try
            {
                targetLineOffset = (float)_ion3CamControllerType.GetMethod("GetTargetLineOffset").Invoke(_ion3CamController, Array.Empty<object>());
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was while calling 'GetTargetLineOffset' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }

            return targetLineOffset;
        }

        /// <summary>
        /// UNKNOWN_ERROR is returned when the call throws; the cast works only if the boxed value's
        /// underlying type matches the local enum's.
        /// </summary>
        public TorbeniaIonCamControllerErrorCode GetLastErrorCode()
        {
            _logger.LogTrace("GetLastErrorCode called");

            var errorCode = TorbeniaIonCamControllerErrorCode.UNKNOWN_ERROR;

            try
            {
                errorCode = (TorbeniaIonCamControllerErrorCode)_ion3CamControllerType.GetMethod("GetLastErrorCode").Invoke(_ion3CamController, Array.Empty<object>());
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was while calling 'GetLastErrorCode' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }
            return errorCode;
        }

        /// <summary>
        /// Passes a single empty-string argument and returns the controller's string, or an empty
        /// string when the call throws.
        /// </summary>
        public string SaveCameraFrameBufferToDisk()
        {
            _logger.LogTrace("SaveCameraFrameBufferToDisk called");

            var cameraFrameBuffer = "";

            try
            {
                cameraFrameBuffer = (string)_ion3CamControllerType.GetMethod("SaveCameraFrameBufferToDisk").Invoke(_ion3CamController, new object[] { "" });
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was while calling 'SaveCameraFrameBufferToDisk' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }

            return cameraFrameBuffer;
        }

        /// <summary>
        /// ShotDetected's background poll calls this repeatedly. Exceptions become false, so a
        /// controller whose call always fails keeps the poll running until the 200 ms limit.
        /// </summary>
        public bool IsResultReady()
        {
            _logger.LogTrace("IsResultReady called");

            var resultReady = false;

            try
            {
                resultReady = (bool)_ion3CamControllerType.GetMethod("IsResultReady").Invoke(_ion3CamController, Array.Empty<object>());
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was while calling 'IsResultReady' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }

            return resultReady;
        }

        /// <summary>
        /// Returns the controller's string, or an empty string when the call throws.
        /// </summary>
        public string SaveClearUIEIF()
        {
            _logger.LogTrace("SaveClearUIEIF called");
       
            var clearUIEIF = "";

            try
            {
                clearUIEIF = (string)_ion3CamControllerType.GetMethod("SaveClearUIEIF").Invoke(_ion3CamController, Array.Empty<object>());
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was while calling 'SaveClearUIEIF' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }

            return clearUIEIF;
        }

        /// <summary>
        /// Same controller call and fallback as GetBallFindResult above.
        /// </summary>
        public BallFindResult GetBallFindStatus()
        {
            _logger.LogTrace("GetBallFindStatus called");

            var ballFindResult = BallFindResult.PLACEHOLDER_FRESH;

            try
            {
                ballFindResult = (BallFindResult)_ion3CamControllerType.GetMethod("GetBallFindStatus").Invoke(_ion3CamController, Array.Empty<object>());
            }
            catch (Exception ex)
            {
                _logger.LogError("A(n) {ExceptionType} was while calling 'GetBallFindStatus' on the ion3 controller. Details: {@Exception}", ex.GetType(), ex);
            }


            return ballFindResult;
        }

        /// <summary>
        /// Only drops references and does not call Close. Afterwards each forwarding method throws
        /// a NullReferenceException inside its try and returns its fallback. The loaded assembly
        /// stays loaded in the process, because setting the field to null does not unload it.
        /// </summary>
        public void Dispose()
        {
            _logger.LogTrace("Dispose called");

            _ion3CamControllerAssembly = null;
            _ion3CamControllerType = null;
            _ion3CamController = null;
        }
    }
}
