// Stand-in for the AI service (DESIGN §6): the console start of AiServer.
//
//   mono AiServer.exe --port N --token TOKEN
//
//   --port N       listen on http://127.0.0.1:N/ (loopback only); routes answer under any base path,
//                  e.g. http://127.0.0.1:N/ai-server/api/chat
//   --token TOKEN  the session token; requests must carry "Cookie: ai_session=TOKEN"
//
// It runs until Ctrl+C (or the process is killed). Exit code 2 on bad arguments.

namespace CyreTra.Stubs;

internal static class Program
{
  static int Main(string[] args)
  {
    int port = 0;
    string token = "";
    for (int i = 0; i < args.Length; i++)
    {
      var a = args[i];
      var next = i + 1 < args.Length ? args[i + 1] : null;
      if (a == "--port" && next != null) { int.TryParse(next, out port); i++; }
      else if (a == "--token" && next != null) { token = next; i++; }
      else { port = -1; break; }
    }
    if (port <= 0 || port > 65535 || string.IsNullOrWhiteSpace(token))
    {
      Console.Error.WriteLine("usage: mono AiServer.exe --port N --token TOKEN");
      return 2;
    }

    using var server = new AiServer("http://127.0.0.1:" + port + "/", token.Trim());
    try { server.Start(); }
    catch (Exception ex)
    {
      Console.Error.WriteLine("AiServer: cannot listen on " + server.Prefix + ": " + ex.Message);
      return 1;
    }
    Console.WriteLine("AiServer listening on " + server.Prefix + " (any base path, e.g. " + server.Prefix + "ai-server/)");

    using var stop = new ManualResetEventSlim();
    Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
    stop.Wait();
    return 0;
  }
}
