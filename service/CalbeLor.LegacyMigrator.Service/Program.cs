using CalbeLor.LegacyMigrator.Service;

// Runs due synchronization schedules: as the Windows service ScheduleWorker.ServiceName when the service
// manager starts it, as a console loop otherwise (Ctrl+C stops it).
HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = ScheduleWorker.ServiceName);
builder.Services.AddHostedService<ScheduleWorker>();
builder.Build().Run();
