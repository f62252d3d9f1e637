/*
 * Holds the values that the launcher and the front end share: the token header name, the default
 * port, a fresh random session token, the port read from GC_UI_PORT, and an HMAC keyed by the
 * token over a fixed label, which the health route returns in place of the token.
 */
using System.Security.Cryptography;
using System.Text;

namespace GC.UI.Server;

/// <summary>
/// 启动器与 GC-UI 之间的约定：端口与会话令牌经环境变量 GC_UI_PORT、GC_UI_TOKEN 交给前端，
/// 每个请求带 X-GC-UI-Token；/api/health 回一个由令牌推出的 sessionProof，证明端口上是本会话的后端。
/// </summary>
public static class GcUiContract
{
    public const string TokenHeader = "X-GC-UI-Token";
    public const int DefaultPort = 17890;

    /// <summary>
    /// 32 random bytes become a 64-character lowercase hex token.
    /// </summary>
    public static string NewSessionToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>GC_UI_PORT 不是合法端口时用默认端口。</summary>
    public static int PortFromEnvironment()
        => int.TryParse(Environment.GetEnvironmentVariable("GC_UI_PORT"), out var port) && port is > 0 and < 65536
            ? port : DefaultPort;

    /// <summary>令牌本身不出现在回应里，只回它的 HMAC。</summary>
    public static string DeriveSessionProof(string token)
        => Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes("gc-ui-session-proof"))).ToLowerInvariant();
}
