// Publishes one env of publisher.config.json: Publish <env> [version] [config path]
using System.Text.Json;
using Patcher.Core;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: Publish <env> [version] [publisher.config.json]");
    return 1;
}

var configPath = args.Length > 2 ? args[2] : "publisher.config.json";
var config = JsonSerializer.Deserialize<PublisherConfig>(File.ReadAllText(configPath), ManifestIO.CompactJsonOptions)!;
PublisherService.Publish(args[0], config, args.Length > 1 ? args[1] : null);
return 0;
