using WelvaTia.Cliente;
using WelvaTia.Cliente.Servico;

// The update trust profile follows the configured central: a staging server trusts only the
// staging signing keys.
UpdateManifestSecurity.ConfiguredProfile = StagingEnvironment.IsStagingServer(ServiceConfiguration.ResolveServerUri())
    ? UpdateTrustProfile.Staging
    : UpdateTrustProfile.Production;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "WelvaTia Cliente Servico");
builder.Services.AddHostedService<ClientAutoUpdateWorker>();
builder.Services.AddHostedService<ClientRelaunchWorker>();
builder.Build().Run();
