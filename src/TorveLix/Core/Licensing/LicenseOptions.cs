/*
 * Configurable license file path, authority base address and machine identifier file, each with a
 * default.
 */
namespace TorveLix.Core.Licensing;

public sealed class LicenseOptions {
    public string FilePath { get; set; } = "license/spruce.license";

    /// <summary>申请与授权取回基地址；留空时维护入口必须人工填写。</summary>
    public string AuthorityUrl { get; set; } = "";

    public string MachineIdFile { get; set; } = "/etc/machine-id";
}
