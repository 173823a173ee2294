// Example store host (stand-in for nopCommerce): starts the Redsys replacement and the store with the plug-in.
using Nop.Host;

var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").AddCommandLine(args).Build();
var (store, redsys) = await StoreHost.StartAsync(configuration["Store:Url"], configuration["Redsys:Url"]);
Console.WriteLine($"Store: {store.Urls.First()}  Admin: {store.Urls.First()}/admin  Redsys replacement: {redsys.Urls.First()}");
await store.WaitForShutdownAsync();
await redsys.StopAsync();
