/*
 * Builds a web host, registers and initializes the ABP module tree, then serves IdentityServer
 * endpoints.
 */
using Example;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
var application = builder.Services.AddApplication<ExampleModule>();
var app = builder.Build();
application.Initialize(app.Services);
app.UseIdentityServer();
app.Run();
