/*
 * Core settings: the signing-key persistence path and whether a key pair is generated on first
 * use.
 */
namespace LicenseManager.Core;

public sealed class LicenseManagerCoreOptions
{
    /// <summary>签名密钥持久化路径；留空则仅内存（仅测试用，生产环境必须指定）。</summary>
    public string? SystemKeyPath { get; set; }

    /// <summary>
    /// 没有激活密钥时，是否立即生成并持久化一对密钥。
    /// </summary>
    public bool AutoGenerateKeyOnFirstUse { get; set; } = true;
}
