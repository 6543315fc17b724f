/*
 * Supplies the host-dependent inputs to licensing. It reads the machine code from the Windows
 * MachineGuid registry value or from a configured file, and loads trusted public keys from an
 * embedded resource keyed by key id. It also checks that the loaded TorveLix.Entity assembly
 * matches an embedded contract. DescribeType turns a type into sorted signature strings.
 * CheckEntityContract requires each contract line to appear among them, so extra members on the
 * actual type are tolerated, but a missing or changed one fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Text.Json;

namespace TorveLix.Core.Licensing;

/// <summary>授权运行时适配层。加解密、协议、身份判断和状态机留在不依赖 ASP.NET Core 的授权核心中。</summary>
public static class LicenseRuntime
{
    public static string GetMachineCode(LicenseOptions options)
    {
        string raw;
        if (OperatingSystem.IsWindows())
        {
            // The 64-bit registry view is requested explicitly, so a 32-bit process reads the same
            // key as a 64-bit one.
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            raw = key?.GetValue("MachineGuid") as string ?? "";
        }
        else raw = File.Exists(options.MachineIdFile) ? File.ReadAllText(options.MachineIdFile) : "";
        if (string.IsNullOrWhiteSpace(raw)) throw new InvalidDataException("无法获取稳定机器标识；请配置并挂载宿主机 MachineIdFile");
        // The raw value is passed untrimmed; Fingerprint trims it.
        return LicenseProtocol.Fingerprint(raw);
    }

    public static IReadOnlyDictionary<string, string> GetTrustedKeys()
    {
        using var stream = typeof(LicenseRuntime).Assembly.GetManifestResourceStream("Spruce.Licensing.TrustedKeys") ?? throw new InvalidDataException("缺少签发公钥");
        // A null JSON document yields an empty dictionary, after which every Verify call fails
        // with an unknown key id.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }

    // 稳定公开形状描述：继承、构造、成员、静态成员和方法签名；属性值方法体不入描述。
    public static string[] DescribeType(Type type)
    {
        // When there is no base type, the entry is just "base:". The second entry encodes the
        // abstract, sealed and value-type flags.
        var result = new List<string> { "base:" + type.BaseType?.FullName, $"type:{type.IsAbstract}:{type.IsSealed}:{type.IsValueType}" };
        foreach (var i in type.GetInterfaces()) result.Add("interface:" + i);
        // GetConstructors returns only public instance constructors, each described by its
        // parameter types.
        foreach (var c in type.GetConstructors()) result.Add("constructor:" + string.Join(",", c.GetParameters().Select(x => x.ParameterType.ToString())));
        foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            result.Add($"property:{p.Name}:{p.PropertyType}:{p.GetMethod?.IsPublic}:{p.SetMethod?.IsPublic}:{p.GetMethod?.IsStatic}:{p.SetMethod?.IsStatic}");
        foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            result.Add($"field:{f.Name}:{f.FieldType}:{f.IsStatic}:{f.IsInitOnly}");
        // IsSpecialName filters out property and event accessors and operator methods, leaving
        // ordinary public methods.
        foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly).Where(x => !x.IsSpecialName))
            result.Add($"method:{m.Name}:{m.ReturnType}:{m.IsStatic}:{m.GetGenericArguments().Length}:{string.Join(",", m.GetParameters().Select(x => x.ParameterType.ToString()))}");
        // Ordinal sorting makes the output independent of the order reflection returns members in.
        return result.OrderBy(x => x, StringComparer.Ordinal).ToArray();
    }

    /// <summary>验证 Core/Sys 实际使用的 Entity API 形状；旧版同名假 Entity 会被拒绝。</summary>
    public static void CheckEntityContract()
    {
        using var stream = typeof(LicenseRuntime).Assembly.GetManifestResourceStream("Spruce.Licensing.EntityContract")
            ?? throw new InvalidDataException("缺少 Entity 兼容清单");
        var contract = JsonSerializer.Deserialize<Dictionary<string, string[]>>(stream) ?? [];
        // The Sys version check runs only in the assembly named TorveLix.Core, and it runs before
        // the contract is checked for emptiness.
        if (typeof(LicenseRuntime).Assembly.GetName().Name == "TorveLix.Core")
        {
            // Assembly.Load throws if TorveLix.Sys cannot be found. Version equality compares all
            // four components.
            var sysVersion = Assembly.Load("TorveLix.Sys").GetName().Version;
            var coreVersion = typeof(LicenseRuntime).Assembly.GetName().Version;
            if (sysVersion != coreVersion)
                throw new InvalidOperationException("Core 与 Sys 程序集版本不一致，请应用完整发行包");
        }
        // An empty or null contract is treated as uninitialized rather than as trivially
        // satisfied.
        if (contract.Count == 0) throw new InvalidDataException("Entity 兼容清单未初始化");
        var entity = Assembly.Load("TorveLix.Entity");
        foreach (var item in contract)
        {
            // Each contract key is a full type name inside TorveLix.Entity. A type that cannot be
            // found stops the check at once.
            var type = entity.GetType(item.Key) ?? throw new InvalidOperationException("Entity 缺少框架依赖类型：" + item.Key);
            var actual = DescribeType(type).ToHashSet(StringComparer.Ordinal);
            // This is a subset test: every expected description line must appear in the actual
            // set.
            if (item.Value.Any(x => !actual.Contains(x))) throw new InvalidOperationException("Entity 类型与 Core/Sys 发行不兼容：" + item.Key);
        }
    }
}
