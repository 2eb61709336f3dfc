// Within this part these names mean the framework's own types, not the .NET types of the same name.
global using ConfigurationManager = NORNEZA.Infrastructure.Api.ConfigurationManager;
global using HttpContext = Microsoft.AspNetCore.Http.HttpContext;
