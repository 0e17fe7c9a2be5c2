// stubs/VoiceServer: the replacement voice server for local runs and tests (not a product server).
// It serves the server side of shared/voice-protocol.md in memory on 127.0.0.1: TCP on --port (default 9987),
// UDP voice on 9988. Start: dotnet run --project stubs/VoiceServer -- [--port N] [--name NAME]
// [--password PW] [--config FILE]; without --config it starts with ServerConfig's defaults.
using GaldaRen.Stubs.Voice;

var cfg = ServerConfig.Load(args, out int port);
using var server = new VoiceServer(cfg) { Log = Console.WriteLine };
server.Start(port);
Console.WriteLine($"Replacement voice server \"{cfg.Name}\" on 127.0.0.1: TCP {server.Port}, UDP {VoiceServer.UdpPort}"
                  + (cfg.Password != "" ? ", server password set" : ""));
Console.WriteLine($"Admin privilege key (redeem it once to administer the server): {server.AdminKey}");
Console.WriteLine("Ctrl+C stops it.");

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
