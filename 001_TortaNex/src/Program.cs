using TortaNex.Clients;
using TortaNex.Config;
using TortaNex.E6Connect;
using TortaNex.Handlers;
using TortaNex.Logger;
using TortaNex.Server;
using TortaNex.Tracking;
using TortaNex.Tracking.Shot;
using TortaNex.Tracking.Swing;
using TortaNex.Ui;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Hosting;
using Serilog.Filters;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace TortaNex;

public class Program
{
    private const string FileLoggerOutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{FullVersion}] [{Level}] [{ProcessId}|{ThreadId}] [{SourceContext}] {Message:lj}{NewLine}";
    private const string UiLoggerOutputTemplate = "{Timestamp:HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}";
    private static readonly Mutex Mutex = new Mutex(true, "{F2454419-43F3-4EBD-91F6-AE0016224675}");
    private static ILogger? s_logger;
    private static LoggingLevelSwitch? s_logLevelSwitch;

    public static IConfiguration Configuration { get; private set; } = null!;

    public static IServiceProvider ServiceProvider { get; private set; } = null!;

    public static MainForm MainForm { get; private set; } = null!;

    private static string RuntimeMode { get; set; } = null!;

    public static IHostBuilder CreateHostBuilder(string[] args)
    {
        return Host.CreateDefaultBuilder(args)
            .ConfigureServices((HostBuilderContext hostContext, IServiceCollection services) =>
                            {
                                s_logger?.LogInformation("Configuring Services");
                                _ = services.AddSingleton<IConfiguration>(hostContext.Configuration)
                                    .AddSingleton<FileHelper>()
                                    .AddTransient<HardwareHelper>()
                                    .AddTransient(sp => new AppSink(sp.GetRequiredService<IMediator>(), UiLoggerOutputTemplate))
                                    .AddTransient<ValnolorHandler>()
                                    .AddTransient<Dsp2Handler>()
                                    .AddTransient<TortaNexSettings>()
                                    .AddTransient<Ion3Wrapper>()
                                    .AddTransient<Ion2Handler>()
                                    .AddTransient<Ion3Handler>()
                                    .AddTransient<LinescanHandler>()
                                    .AddTransient<TrackingConfiguration>()
                                    .AddTransient<ManagedGames>()
                                    .AddTransient<E6ConnectCommunication>()
                                    .AddSingleton<ISocketServer, SocketServer>()
                                    .AddSingleton<IFileTransferServer, FileTransferServer>()
                                    .AddSingleton<ISyslogServer, SyslogServer>()
                                    .AddSingleton<IAdminDashboardClient, AdminDashboardClient>()
                                    .AddScoped<IFullSystemInterface, FullSystemInterface>(sp => 
                                    {
                                        var mf = ActivatorUtilities.GetServiceOrCreateInstance<MainForm>(sp);
                                        var formLite = ActivatorUtilities.GetServiceOrCreateInstance<FormLite>(sp);
                                        var fsilogger = sp.GetRequiredService<ILogger<FullSystemInterface>>();
                                        var socketServer = sp.GetRequiredService<ISocketServer>();
                                        var syslogServer = sp.GetRequiredService<ISyslogServer>();
                                        var tortaNexSettings = sp.GetRequiredService<TortaNexSettings>();
                                        var adminDashboardClient = sp.GetRequiredService<IAdminDashboardClient>();
                                        var hardwareHelper = sp.GetRequiredService<HardwareHelper>();
                                        return RuntimeMode switch
                                        {
                                            "Normal" => new FullSystemInterface(sp, fsilogger, mf, socketServer, syslogServer, tortaNexSettings, adminDashboardClient, hardwareHelper),
                                            "Lite" => new FullSystemInterface(sp, fsilogger, formLite, socketServer, syslogServer, tortaNexSettings, adminDashboardClient, hardwareHelper, TrackingCalculationMode.GolfShot),
                                            _ => new FullSystemInterface(sp, fsilogger, mf, socketServer, syslogServer, tortaNexSettings, adminDashboardClient, hardwareHelper),
                                        };
                                    })
                                    .AddMediatR(typeof(Program).Assembly)
                                    .AddSingleton<INotificationHandler<AppLogNotification>, AppLogNotificationHandler>()
                                    .AddSingleton<MainForm>()
                                    .AddSingleton<FormLite>();
            })
            .UseSerilog((context, services, loggerConfig) =>
            {
                loggerConfig
                    .ReadFrom.Configuration(context.Configuration)
                    .MinimumLevel.ControlledBy(s_logLevelSwitch)
                    .Enrich.FromLogContext()
                    .Enrich.WithThreadId()
                    .Enrich.WithProcessId()
                    .Enrich.WithProperty("Version", Assembly.GetExecutingAssembly().GetName().Version, false)
                    .Enrich.WithProperty("FullVersion", Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion, false)
                    .WriteTo.Console(outputTemplate: FileLoggerOutputTemplate)
                    .WriteTo.Logger(config => config.Filter.ByIncludingOnly(Matching.FromSource<SyslogServer>()).WriteTo.File(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Contoso Sim", "Logs", "fs-core-syslog-.log"), outputTemplate: FileLoggerOutputTemplate, fileSizeLimitBytes: 1 * 1_073_741_824 /* ~1GB */, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, retainedFileCountLimit: 31))
                    .WriteTo.Logger(config => config.Filter.ByExcluding(Matching.FromSource<SyslogServer>()).WriteTo.File(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Contoso Sim", "Logs", "fs-core-.log"), outputTemplate: FileLoggerOutputTemplate, shared: true, fileSizeLimitBytes: 1 * 1_073_741_824 /* ~1GB */, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, retainedFileCountLimit: 31).WriteTo.Sink(services.GetRequiredService<AppSink>()))
                    .Destructure.ByTransforming<AccessViolationException>(e => new
                    {
                        Message = e.Message.Replace(Environment.NewLine, " "),
                        e.Data,
                        e.InnerException,
                        e.Source,
                        e.TargetSite,
                        StackTrace = e.StackTrace?.Trim()
                    })
                    .Destructure.ByTransforming<ArgumentNullException>(e => new
                    {
                        Message = e.Message.Replace(Environment.NewLine, " "),
                        e.Data,
                        e.InnerException,
                        e.ParamName,
                        e.Source,
                        e.TargetSite,
                        StackTrace = e.StackTrace?.Trim()
                    })
                    .Destructure.ByTransforming<Exception>(e => new
                    {
                        Message = e.Message.Replace(Environment.NewLine, " "),
                        e.Data,
                        e.InnerException,
                        e.Source,
                        e.TargetSite,
                        StackTrace = e.StackTrace?.Trim()
                    })
                    .Destructure.ByTransforming<FormatException>(e => new
                    {
                        Message = e.Message.Replace(Environment.NewLine, " "),
                        e.Data,
                        e.InnerException,
                        e.Source,
                        e.TargetSite,
                        StackTrace = e.StackTrace?.Trim()
                    })
                    .Destructure.ByTransforming<HardwareInitException>(e => new
                    {
                        e.Message,
                        e.Where,
                        e.ErrorCode
                    })
                    .Destructure.ByTransforming<InvalidOperationException>(e => new
                    {
                        Message = e.Message.Replace(Environment.NewLine, " "),
                        e.Data,
                        e.InnerException,
                        e.Source,
                        e.TargetSite,
                        StackTrace = e.StackTrace?.Trim()
                    })
                    .Destructure.ByTransforming<IOException>(e => new
                    {
                        Message = e.Message.Replace(Environment.NewLine, " "),
                        Data = e.Data,
                        InnerException = e.InnerException,
                        Source = e.Source,
                        TargetSite = e.TargetSite,
                        StackTrace = e.StackTrace?.Trim()
                    })
                    .Destructure.ByTransforming<JsonReaderException>(e => new
                    {
                        Message = e.Message.Replace(Environment.NewLine, " "),
                        Data = e.Data,
                        Source = e.Source,
                        TargetSite = e.TargetSite,
                        StackTrace = e.StackTrace?.Trim(),
                        e.LineNumber,
                        e.LinePosition,
                        e.Path
                    })
                    .Destructure.ByTransforming<JsonSerializationException>(e => new
                    {
                        Message = e.Message.Replace(Environment.NewLine, " "),
                        Data = e.Data,
                        Source = e.Source,
                        TargetSite = e.TargetSite,
                        StackTrace = e.StackTrace?.Trim(),
                        e.LineNumber,
                        e.LinePosition,
                        e.Path
                    })
                    .Destructure.ByTransforming<ObjectDisposedException>(e => new
                    {
                        Message = e.Message.Replace(Environment.NewLine, " "),
                        e.ObjectName,
                        TargetSite = e.TargetSite,
                        StackTrace = e.StackTrace?.Trim()
                    })
                    .Destructure.ByTransforming<SocketException>(e => new
                    {
                        Message = e.Message.Replace(Environment.NewLine, " "),
                        e.NativeErrorCode,
                        SocketErrorCode = e.SocketErrorCode,
                        TargetSite = e.TargetSite,
                        StackTrace = e.StackTrace?.Trim()
                    })
                    .Destructure.ByTransforming<TaskCanceledException>(e => new
                    {
                        Message = e.Message.Replace(Environment.NewLine, " "),
                        e.Data,
                        e.InnerException,
                        e.Source,
                        e.TargetSite,
                        e.Task,
                        StackTrace = e.StackTrace?.Trim()
                    })
                    .Destructure.ByTransforming<WebException>(e => new
                    {
                        Message = e.Message.Replace(Environment.NewLine, " "),
                        e.Data,
                        e.InnerException,
                        e.Response,
                        e.Source,
                        e.TargetSite,
                        StackTrace = e.StackTrace?.Trim()
                    })
                    .Destructure.ByTransforming<HttpResponseMessage>(r => new
                    {
                        r.Content,
                        r.Headers,
                        r.StatusCode
                    })
                ;
            }, false, false);
    }

    [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, Flags = System.Security.Permissions.SecurityPermissionFlag.ControlAppDomain)]
    [STAThread]
    public static void Main(string[] args)
    {

        if (Mutex.WaitOne(TimeSpan.Zero, true))
        {
            s_logLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Debug);

            using var host = CreateHostBuilder(args).Build();
            s_logger = host.Services.GetRequiredService<ILogger<Program>>();
            Configuration = host.Services.GetRequiredService<IConfiguration>();
            ServiceProvider = host.Services;
            RuntimeMode = Configuration.GetValue<string>("RuntimeMode");
            s_logLevelSwitch.MinimumLevel = (LogEventLevel)Configuration.GetValue("Logging:LogLevel:Default", LogLevel.Information);
#if !DEBUG
                // Catch unhandled exceptions from the application domain, log them, and restart the application
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
                // Catch unhandled exceptions from the main Form (UI) thread and log them
                Application.ThreadException += new ThreadExceptionEventHandler(UnhandledExceptionHandler);
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
#endif

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ApplicationExit += new EventHandler(OnApplicationExit);

            using IServiceScope serviceScope = ServiceProvider.CreateScope();
            switch (RuntimeMode)
            {
                case "Normal":
                    MainForm = serviceScope.ServiceProvider.GetRequiredService<MainForm>();
                    s_logger.LogInformation("Starting the application in RuntimeMode of {RunTimeMode}", RuntimeMode);
                    MainForm.Fsi = serviceScope.ServiceProvider.GetRequiredService<IFullSystemInterface>();
                    Application.Run(MainForm);
                    break;

                case "Lite":
                    var formLite = serviceScope.ServiceProvider.GetRequiredService<FormLite>();
                    s_logger.LogInformation("Starting the application in RuntimeMode of {RunTimeMode}", RuntimeMode);
                    formLite.Fsi = serviceScope.ServiceProvider.GetRequiredService<IFullSystemInterface>();
                    Application.Run(formLite);
                    break;

                default:
                    MainForm = serviceScope.ServiceProvider.GetRequiredService<MainForm>();
                    s_logger.LogInformation("Starting the default application");
                    MainForm.Fsi = serviceScope.ServiceProvider.GetRequiredService<IFullSystemInterface>();
                    Application.Run(MainForm);
                    break;
            }

            Mutex.ReleaseMutex();
            _ = host.RunAsync();
        }
    }

    private static void OnApplicationExit(object? sender, EventArgs e)
    {
        s_logger?.LogTrace("OnApplicationExit called");
        s_logger?.LogInformation("The application is exiting now");
        Log.CloseAndFlush();
    }

    private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
    {
        try
        {
            Exception unhandledException = (Exception)args.ExceptionObject;
            s_logger?.LogError("An unhandled {ExceptionType} was caught. Details: {@UnhandledException}", unhandledException.GetType(), unhandledException);
            s_logger?.LogWarning("Restarting application due to a caught and unhandled exception");
            Mutex.WaitOne();
            Application.Restart();
        }
        catch (Exception ex)
        {
            s_logger?.LogError("A(n) {ExceptionType} was caught while attempting to restart the application. Details: {@Exception}", ex.GetType(), ex);
        }
        finally
        {
            Mutex.ReleaseMutex();
            s_logger?.LogInformation("Application restart completed due to an unhandled exception");
        }
    }

    private static void UnhandledExceptionHandler(object sender, ThreadExceptionEventArgs args)
    {
        try
        {
            Exception unhandledException = args.Exception;
            s_logger?.LogError("A(n) {ExceptionType} was caught in a thread. Details: {@UnhandledException}", unhandledException.GetType(), unhandledException);
        }
        catch (Exception ex)
        {
            s_logger?.LogCritical("A(n) {ExceptionType} was caught while attempting to log an unhandled thread exception. Details: {@Exception}", ex.GetType(), ex);
        }
    }
}
