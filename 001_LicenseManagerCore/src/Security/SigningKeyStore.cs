/*
 * Keeps versioned 2048-bit RSA signing key pairs in a concurrent dictionary and tracks which
 * version is active. The constructor either restores the keys and active version from a JSON file
 * or creates version 1. Rotate adds the next version and makes it active. When a path is
 * configured, each change is written to a temporary file that is then moved over the target. A
 * corrupt file stops construction instead of being replaced.
 */
using LicenseManager.Core.Abstractions.Models;
using LicenseManager.Core.Utils;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace LicenseManager.Core.Security;

/// <summary>签名密钥（版本 + PKCS#1 公私钥）。</summary>
public record SigningKey(int Version, byte[] PublicKey, byte[] PrivateKey);

/// <summary>签名密钥存储与轮换（带文件持久化）。</summary>
public sealed class SigningKeyStore
{
    private readonly ConcurrentDictionary<int, SigningKey> _keys = new();
    private readonly object _saveLock = new();
    private readonly string? _persistencePath;
    /// <summary>
    /// Names a version present in _keys, so the indexer lookup in GetActiveKey finds it.
    /// </summary>
    private int _activeVersion;

    public SigningKeyStore() : this(null) { }

    public SigningKeyStore(LicenseManagerCoreOptions? options)
    {
        // A null, empty or whitespace path leaves the store memory-only, so each new instance
        // starts with a different random key.
        _persistencePath = string.IsNullOrWhiteSpace(options?.SystemKeyPath) ? null : options!.SystemKeyPath;

        // 先尝试从持久化文件加载；加载成功则完全复用历史密钥与活动版本
        if (_persistencePath is not null && TryLoad(_persistencePath, out var loadedKeys, out var loadedActive))
        {
            foreach (var key in loadedKeys)
            {
                _keys[key.Version] = key;
            }

            _activeVersion = loadedActive;
            return;
        }

        // 否则生成 v1 密钥；若配置了持久化路径则立即落盘
        var key1 = GenerateKey(1);
        _keys[1] = key1;
        _activeVersion = 1;
        if (_persistencePath is not null)
        {
            // Writes the new key to disk at once, so a restart reloads it instead of generating a
            // different one.
            SaveNoLock();
        }
    }

    public SigningKey GetActiveKey()
    {
        return _keys[_activeVersion];
    }

    public bool TryGetKey(int version, out SigningKey key)
    {
        return _keys.TryGetValue(version, out key!);
    }

    public int Rotate(RotationPolicy policy)
    {
        // The lock serialises rotations, so two callers cannot compute the same next version or
        // interleave file writes.
        lock (_saveLock)
        {
            // The new version follows the active one; older keys stay in _keys, so TryGetKey can
            // still return them.
            var newVersion = _activeVersion + 1;
            var newKey = GenerateKey(newVersion);
            _keys[newVersion] = newKey;
            _activeVersion = newVersion;

            if (_persistencePath is not null)
            {
                SaveNoLock();
            }

            return newVersion;
        }
    }

    private static SigningKey GenerateKey(int version)
    {
        using var rsa = RSA.Create(2048);
        return new SigningKey(version, rsa.ExportRSAPublicKey(), rsa.ExportRSAPrivateKey());
    }

    /// <summary>从磁盘加载；文件损坏（非法 JSON/Base64）时抛出异常，拒绝以随机密钥覆盖既有签名密钥。</summary>
    private static bool TryLoad(string path, out IList<SigningKey> keys, out int activeVersion)
    {
        keys = Array.Empty<SigningKey>();
        activeVersion = 0;
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            var json = File.ReadAllText(path);
            var doc = JsonSerializer.Deserialize<PersistedKeyStore>(json);
            // A missing file, a JSON null or an empty key list counts as not loaded, and the
            // constructor then creates version 1.
            if (doc is null || doc.Keys is null || doc.Keys.Count == 0)
            {
                return false;
            }

            var loaded = new List<SigningKey>(doc.Keys.Count);
            foreach (var pk in doc.Keys)
            {
                loaded.Add(new SigningKey(pk.Version, Convert.FromBase64String(pk.PublicKey), Convert.FromBase64String(pk.PrivateKey)));
            }

            // Falls back to the highest version when the stored active version is zero, negative
            // or not in the list: with versions 1, 2 and 3 and ActiveVersion 5, version 3 becomes
            // active.
            var active = doc.ActiveVersion > 0 && loaded.Any(k => k.Version == doc.ActiveVersion)
                ? doc.ActiveVersion
                : loaded.Max(k => k.Version);

            keys = loaded;
            activeVersion = active;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or IOException)
        {
            // Only JSON, Base64 and I/O errors are wrapped; other exceptions propagate unchanged.
            throw new InvalidOperationException("签名密钥持久化文件损坏或不可读：" + path + "。请修复或删除该文件后重启（删除将导致既有签名失效）。", ex);
        }
    }

    private void SaveNoLock()
    {
        var path = _persistencePath!;
        // Resolves the full path first, so a bare file name still yields a directory, which is
        // created when missing.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var doc = new PersistedKeyStore
        {
            ActiveVersion = _activeVersion,
            Keys = _keys.Values.OrderBy(k => k.Version).Select(k => new PersistedKey
            {
                Version = k.Version,
                PublicKey = Convert.ToBase64String(k.PublicKey),
                PrivateKey = Convert.ToBase64String(k.PrivateKey)
            }).ToList()
        };

        var json = JsonSerializer.Serialize(doc);
        var tmpPath = path + ".tmp";
        File.WriteAllText(tmpPath, json);
        RestrictFilePermissions(tmpPath);
        // The temporary file is written and its permissions restricted before the move, so the
        // target is only replaced by a fully written file.
        File.Move(tmpPath, path, overwrite: true);
    }

    private static void RestrictFilePermissions(string filePath)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Best-effort on Unix: set owner read/write only
            File.SetUnixFileMode(filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    private sealed class PersistedKeyStore
    {
        public int ActiveVersion { get; set; }

        public List<PersistedKey> Keys { get; set; } = new();
    }

    private sealed class PersistedKey
    {
        public int Version { get; set; }

        public string PublicKey { get; set; } = string.Empty;

        public string PrivateKey { get; set; } = string.Empty;
    }
}
