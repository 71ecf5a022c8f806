// Command line of the stand-ins for the publisher (publish) and its HTTPS server (serve).
using PELDAREX.Launcher.Core.Patching;
using PELDAREX.Stubs;

var options = new Dictionary<string, List<string>>(StringComparer.Ordinal);
for (var index = 1; index + 1 < args.Length; index += 2)
{
    if (!args[index].StartsWith("--", StringComparison.Ordinal)) return Usage();
    (options.TryGetValue(args[index], out var values) ? values : options[args[index]] = []).Add(args[index + 1]);
}
string Option(string name, string? fallback = null) =>
    options.TryGetValue(name, out var values) ? values[^1] : fallback ?? throw new ArgumentException("Missing " + name);

switch (args.FirstOrDefault())
{
    case "publish":
        var tombstones = options.GetValueOrDefault("--tombstone", []).Select(value => value.Split('=', 2))
            .Select(parts => new IlfTombstoneEntry(parts[0], parts[1])).ToArray();
        var publication = await StubPublisher.PublishAsync(new StubPublishRequest(
            Option("--stock"), Option("--overlay"), tombstones, Option("--out"), Option("--authority"),
            long.Parse(Option("--sequence")), Option("--keys")));
        Console.WriteLine($"Published {publication.ReleaseId} to {publication.PublicationRoot}; profile {publication.ProfilePath}");
        return 0;
    case "serve":
        await StubAuthorityServer.RunAsync(
            Option("--root"), Option("--path", "/authority/"), Option("--address", "127.0.0.1"), int.Parse(Option("--port", "8443")),
            Option("--cert-out"), Option("--login", "ONLINE"), Option("--game", "ONLINE"));
        return 0;
    default:
        return Usage();
}

static int Usage()
{
    Console.Error.WriteLine("""
        usage:
          publish --stock DIR --overlay DIR [--tombstone PATH=PREVIOUS_SHA256]... --out DIR
                  --authority https://HOST/PATH/ --sequence N --keys DIR
          serve   --root PUBLICATION_DIR --cert-out FILE.pem [--path /authority/] [--address 127.0.0.1]
                  [--port 8443] [--login ONLINE|OFFLINE] [--game ONLINE|OFFLINE]
        """);
    return 2;
}
