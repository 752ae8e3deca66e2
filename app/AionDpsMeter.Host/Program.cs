/*
 * Builds the meter's services in one container and starts those that run on their own. It then
 * opens packet capture on every usable adapter and blocks until Ctrl+C, when it stops capture and
 * disposes the provider. WorldTracker, SoulTracker and three reporters are resolved only so the
 * container constructs them. Their results are not kept. DiscoverAdapters must run before
 * StartCapture, because StartCapture only opens adapters that discovery has listed.
 */
using AionDpsMeter.Services.Aion2;
using AionDpsMeter.Services.PacketCapture;
using AionDpsMeter.Services.PacketProcessing;
using AionDpsMeter.Services.PacketProcessing.Routing;
using AionDpsMeter.Services.Services.Entity;
using AionDpsMeter.Services.Services.Session;
using AionDpsMeter.Services.Services.Settings;
using AionDpsMeter.Services.Services.Update;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

// The meter's start without a window: captures the game's traffic on every adapter, runs the
// services that work by themselves and logs to the console until Ctrl+C.
var services = new ServiceCollection()
    .AddLogging(logging => logging.AddSimpleConsole(o => o.TimestampFormat = "HH:mm:ss "))
    .AddSingleton<IAppSettingsService, AppSettingsService>()
    .AddSingleton<EntityTracker>().AddSingleton<CombatSessionManager>().AddSingleton<WorldTracker>()
    .AddSingleton<FieldBossMonitor>().AddSingleton<PetCollection>().AddSingleton<LegionTracker>()
    .AddSingleton<SoulTracker>().AddSingleton<PetCatalog>().AddSingleton<SpawnPoints>()
    .AddSingleton<PacketProcessor>().AddSingleton<OpcodeProcessorManager>().AddSingleton<PacketPipeline>()
    .AddSingleton<PcapCaptureDevice>()
    .AddSingleton<UpdateCheckerService>().AddSingleton<GameDataService>().AddSingleton<BossCatalogClient>()
    .AddSingleton<LegionBoardClient>().AddSingleton<FavoriteBossSync>().AddSingleton<FieldBossReporter>()
    .AddSingleton<FightDamageSharer>().AddSingleton<LegionReporter>().AddSingleton<SpawnSharer>();

// Every registration is a singleton, so each later GetRequiredService call on a type returns the
// same instance that other services receive.
using var provider = services.BuildServiceProvider();
var logger = provider.GetRequiredService<ILogger<Program>>();
var entities = provider.GetRequiredService<EntityTracker>();
provider.GetRequiredService<WorldTracker>();
provider.GetRequiredService<SoulTracker>();
using var builds = new BuildSharer(provider.GetRequiredService<CombatSessionManager>(),
    provider.GetRequiredService<IAppSettingsService>(), () => entities.LocalPlayerName!);

// The Start calls only begin each service's own work, and the code here does not wait on any of
// them.
provider.GetRequiredService<UpdateCheckerService>().Start();
provider.GetRequiredService<GameDataService>().Start();
provider.GetRequiredService<BossCatalogClient>().Start();
provider.GetRequiredService<LegionBoardClient>().Start();
provider.GetRequiredService<FavoriteBossSync>().Start();
// These three work from their constructors: events and the fight timer.
provider.GetRequiredService<FieldBossReporter>();
provider.GetRequiredService<FightDamageSharer>();
provider.GetRequiredService<LegionReporter>();
provider.GetRequiredService<SpawnSharer>().Start();

var capture = provider.GetRequiredService<PcapCaptureDevice>();
// Discovery opens and closes each adapter to classify it. StartCapture then opens again only those
// not classified as Skip.
capture.DiscoverAdapters();
capture.StartCapture();
logger.LogInformation("Capturando en: {Devices}. Ctrl+C para salir.", capture.DeviceName);

using var stop = new ManualResetEventSlim();
// Setting e.Cancel keeps the process alive after Ctrl+C, so Wait returns and capture stops before
// the provider is disposed.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
capture.StopCapture();
logger.LogInformation("Captura detenida.");
return 0;
