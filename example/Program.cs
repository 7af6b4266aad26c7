// Builds an Umbraco site with the back office, the website and composers found in loaded
// assemblies, boots it, adds Umbraco's middleware and endpoints for both parts, and runs until
// shutdown.
WebApplicationBuilder builder = WebApplication.CreateBuilder(args);

builder.CreateUmbracoBuilder()
    .AddBackOffice()
    .AddWebsite()
    .AddComposers()
    .Build();

WebApplication app = builder.Build();

await app.BootUmbracoAsync();

app.UseUmbraco()
    .WithMiddleware(u =>
    {
        u.UseBackOffice();
        u.UseWebsite();
    })
    .WithEndpoints(u =>
    {
        u.UseBackOfficeEndpoints();
        u.UseWebsiteEndpoints();
    });

await app.RunAsync();

/// <summary>Public so that tests can host the site with WebApplicationFactory.</summary>
public partial class Program;
