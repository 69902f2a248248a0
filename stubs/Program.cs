// Stand-in for PoeAutoPricerMVP.exe, the desktop program that the updater installs and starts.
// It is not that program: it only does what the updater reads of it. Every start appends its
// arguments to standin.log beside it. With --post-update it reads _update\pending.json, writes
// _update\started.ok from its "to" and "stamp" and its own process id, and keeps running until
// _update\installer.ok appears (at most two minutes).
using System.Text.Json;

string dir = AppContext.BaseDirectory;
string update = Path.Combine(dir, "_update");
File.AppendAllText(Path.Combine(dir, "standin.log"), string.Join(" ", args) + Environment.NewLine);
if (!args.Contains("--post-update")) return;

using (var pending = JsonDocument.Parse(File.ReadAllText(Path.Combine(update, "pending.json"))))
using (var stream = File.Create(Path.Combine(update, "started.ok")))
using (var writer = new Utf8JsonWriter(stream))
{
    writer.WriteStartObject();
    writer.WriteString("version", pending.RootElement.GetProperty("to").GetString());
    writer.WriteString("stamp", pending.RootElement.GetProperty("stamp").GetString());
    writer.WriteNumber("pid", Environment.ProcessId);
    writer.WriteEndObject();
}

var deadline = DateTime.Now.AddMinutes(2);
while (!File.Exists(Path.Combine(update, "installer.ok")) && DateTime.Now < deadline)
{
    Thread.Sleep(200);
}
