/*
 * Loads the entity assembly named by the first argument and checks it against a JSON contract that
 * maps type names to required signature strings. An exception stops the check at the first missing
 * type or signature. If every type passes, it prints the number of verified types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using System.Text.Json;
using TorveLix.Core.Licensing;

internal class Program {
    private static void Main(string[] args) {
        if (args.Length != 2) throw new ArgumentException("FrameworkCheck <TorveLix.Entity.dll> <entity-contract.json>");
        var entityPath = Path.GetFullPath(args[0]);
        // Dependencies are looked up only as "<name>.dll" beside the entity assembly; returning
        // null lets resolution fail as usual.
        AssemblyLoadContext.Default.Resolving += (_, name) => {
            var path = Path.Combine(Path.GetDirectoryName(entityPath)!, name.Name + ".dll");
            return File.Exists(path) ? AssemblyLoadContext.Default.LoadFromAssemblyPath(path) : null;
        };
        var entity = AssemblyLoadContext.Default.LoadFromAssemblyPath(entityPath);
        // A null document and an empty map are both rejected, so an empty contract cannot report
        // success.
        var contract = JsonSerializer.Deserialize<Dictionary<string,string[]>>(File.ReadAllText(args[1])) ?? throw new InvalidDataException("框架 Entity 契约为空");
        if (contract.Count == 0) throw new InvalidDataException("框架 Entity 契约未初始化");
        foreach (var type in contract) {
            var runtime = entity.GetType(type.Key) ?? throw new InvalidDataException($"Entity 缺少框架依赖类型：{type.Key}");
            // Ordinal comparison makes signature matching exact and case-sensitive.
            var actual = LicenseRuntime.DescribeType(runtime).ToHashSet(StringComparer.Ordinal);
            if (type.Value.Any(signature => !actual.Contains(signature))) throw new InvalidDataException($"Entity 与 Core/Sys 不兼容：{type.Key}");
        }
        Console.WriteLine($"Spruce Entity compatibility: {contract.Count} types verified");
    }
}
