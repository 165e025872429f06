using System;
using System.IO;
using System.Text.Json;
using SelteRo.Models;
using SelteRo.Services;

// What a peer does before syncing with another: read the other's licence and ask whether it may sync.
// Only the built-in issuer key is trusted here, so a document the issuer did not sign is refused.
if (args.Length != 2)
{
    Console.WriteLine("usage: dotnet run --project example -- <licence.json> <peer public key, base64>");
    return 1;
}

Licence licence = JsonSerializer.Deserialize<Licence>(File.ReadAllText(args[0]), WireJson.Options);
Console.WriteLine("licence: " + LicenceCheck.Check(licence, args[1], DateTimeOffset.UtcNow));
bool maySync = LicenceCheck.PeerMaySync(licence, args[1], out string reason);
Console.WriteLine("may sync: " + (maySync ? "yes" : "no, " + reason));
return 0;
