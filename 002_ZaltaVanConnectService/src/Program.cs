using ZaltaVan.Connect.Service;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddWindowsService();
builder.Services.AddHostedService<WindowsServiceShutdownHandler>();
builder.Build().Run();
