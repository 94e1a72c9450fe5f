/*
 * Builds host settings from configuration and normalizes each value with a fallback. Paths get
 * consistent separators, the cache version defaults to "1", and URLs are reduced to http or https
 * scheme, host, port and path. ApiBaseAddress comes from the normalized base address and the host
 * mode: in Server mode it is the parent path of the base. ToWorkerSettings copies the values into
 * the mutable DravaZoDataTableWorkerSettings. Its ToSettings runs the same normalizers again and
 * derives ApiBaseAddress only when that value is blank.
 */
using System.Net;

namespace DravaZoWeb.Services;

public sealed class DravaZoWebSettings
{
    public DravaZoWebHostMode DravaZoWebHostMode { get; init; }

    public string DravaZoWebDataTableStaticRoot { get; init; } = "data/tables";

    public string DravaZoWebDataTableRepository { get; init; } = string.Empty;

    public string DravaZoWebDataTableGroup { get; init; } = string.Empty;

    public string DravaZoWebDataTableCacheVersion { get; init; } = "1";

    public bool HideDataTablePopup { get; init; }

    public bool HideEditorInlinePopup { get; init; }

    public MessageEditor.EditorHoverAdornerPlacementMode EditorInlinePopupSide { get; init; } = MessageEditor.EditorHoverAdornerPlacementMode.AuthoritativeOrderSegmentFocus;

    public string DravaZoWebLicensingPurchaseUrl { get; init; } = DravaZoWebLicensingDefaults.PurchaseUrl;

    public string DravaZoWebLicensingRecaptchaSiteKey { get; init; } = DravaZoWebLicensingDefaults.RecaptchaSiteKey;

    public string DravaZoWebLicensingUnlockTokenPublicKeyPem { get; init; } = DravaZoWebLicensingDefaults.UnlockTokenPublicKeyPem;

    public string DravaZoWebLicensingGatewayBaseUrl { get; init; } = string.Empty;

    public string BaseAddress { get; init; } = string.Empty;

    public string ApiBaseAddress { get; init; } = string.Empty;

    public bool WebsiteServerEnabled { get; init; }

    public bool DesktopIntegrationHostEnabled { get; init; }

    /// <summary>
    /// True only for an absolute BaseAddress whose host is localhost or a loopback IP.
    /// </summary>
    public bool IsLocalHost => IsLocalHostUrl(BaseAddress);

    /// <summary>
    /// The caller's baseAddress is normalized once and reused for both BaseAddress and the derived
    /// ApiBaseAddress. The three licensing strings use ?? and skip normalization, so only a missing
    /// key falls back to the default and an empty configured value stays empty.
    /// </summary>
    public static DravaZoWebSettings FromConfiguration(Microsoft.Extensions.Configuration.IConfiguration configuration, string baseAddress)
    {
        var hostMode = ParseHostMode(configuration["DravaZoWebHostMode"]);

        var normalizedBaseAddress = NormalizeAbsoluteAppBaseUrl(baseAddress);

        return new DravaZoWebSettings
        {
            DravaZoWebHostMode = hostMode,
            DravaZoWebDataTableStaticRoot = NormalizeRelativePath(configuration["DravaZoWebDataTableStaticRoot"], "data/tables"),
            DravaZoWebDataTableRepository = NormalizeLogicalPath(configuration["DravaZoWebDataTableRepository"]),
            DravaZoWebDataTableGroup = NormalizeLogicalPath(configuration["DravaZoWebDataTableGroup"]),
            DravaZoWebDataTableCacheVersion = NormalizeCacheVersion(configuration["DravaZoWebDataTableCacheVersion"]),
            HideDataTablePopup = ParseBoolean(configuration["HideDataTablePopup"]),
            HideEditorInlinePopup = ParseBoolean(configuration["HideEditorInlinePopup"]),
            EditorInlinePopupSide = ParseEditorInlinePopupSide(
                configuration["EditorInlinePopupSide"],
                MessageEditor.EditorHoverAdornerPlacementMode.AuthoritativeOrderSegmentFocus),
            DravaZoWebLicensingPurchaseUrl = configuration["DravaZoWebLicensingPurchaseUrl"] ?? DravaZoWebLicensingDefaults.PurchaseUrl,
            DravaZoWebLicensingRecaptchaSiteKey = configuration["DravaZoWebLicensingRecaptchaSiteKey"] ?? DravaZoWebLicensingDefaults.RecaptchaSiteKey,
            DravaZoWebLicensingUnlockTokenPublicKeyPem = configuration["DravaZoWebLicensingUnlockTokenPublicKeyPem"] ?? DravaZoWebLicensingDefaults.UnlockTokenPublicKeyPem,
            DravaZoWebLicensingGatewayBaseUrl = NormalizeAbsoluteBaseUrl(configuration["DravaZoWebLicensingGatewayBaseUrl"]),
            BaseAddress = normalizedBaseAddress,
            ApiBaseAddress = ResolveApiBaseAddress(hostMode, normalizedBaseAddress),
            WebsiteServerEnabled = ParseBoolean(configuration["WebsiteServerEnabled"]),
            DesktopIntegrationHostEnabled = ParseBoolean(configuration["DesktopIntegrationHostEnabled"])
        };
    }

    /// <summary>
    /// Relative paths resolve under ApiBaseAddress; see CombineAbsoluteBaseUrl for the blank cases.
    /// </summary>
    public string GetApiUrl(string relativePath)
    {
        return CombineAbsoluteBaseUrl(ApiBaseAddress, relativePath);
    }

    public DravaZoDataTableWorkerSettings ToWorkerSettings()
    {
        return new DravaZoDataTableWorkerSettings
        {
            DravaZoWebHostMode = DravaZoWebHostMode,
            DravaZoWebDataTableStaticRoot = DravaZoWebDataTableStaticRoot,
            DravaZoWebDataTableRepository = DravaZoWebDataTableRepository,
            DravaZoWebDataTableGroup = DravaZoWebDataTableGroup,
            DravaZoWebDataTableCacheVersion = DravaZoWebDataTableCacheVersion,
            HideDataTablePopup = HideDataTablePopup,
            HideEditorInlinePopup = HideEditorInlinePopup,
            EditorInlinePopupSide = EditorInlinePopupSide,
            DravaZoWebLicensingPurchaseUrl = DravaZoWebLicensingPurchaseUrl,
            DravaZoWebLicensingRecaptchaSiteKey = DravaZoWebLicensingRecaptchaSiteKey,
            DravaZoWebLicensingUnlockTokenPublicKeyPem = DravaZoWebLicensingUnlockTokenPublicKeyPem,
            DravaZoWebLicensingGatewayBaseUrl = DravaZoWebLicensingGatewayBaseUrl,
            BaseAddress = BaseAddress,
            ApiBaseAddress = ApiBaseAddress
        };
    }

    private static DravaZoWebHostMode ParseHostMode(string? value)
    {
        // A missing or unparseable value gives ClientOnly. Enum.TryParse also takes numeric text,
        // so "1" gives Server.
        return Enum.TryParse<DravaZoWebHostMode>(value, ignoreCase: true, out var mode)
            ? mode
            : DravaZoWebHostMode.ClientOnly;
    }

    internal static bool ParseBoolean(string? value)
    {
        // Missing or unparseable text gives false, and bool.TryParse ignores case, so "TRUE" gives
        // true.
        return bool.TryParse(value, out var parsed) && parsed;
    }

    internal static MessageEditor.EditorHoverAdornerPlacementMode ParseEditorInlinePopupSide(
        string? value,
        MessageEditor.EditorHoverAdornerPlacementMode fallback = MessageEditor.EditorHoverAdornerPlacementMode.AuthoritativeOrderSegmentFocus)
    {
        return Enum.TryParse<MessageEditor.EditorHoverAdornerPlacementMode>(value, ignoreCase: true, out var mode)
            ? mode
            : fallback;
    }

    internal static string NormalizeRelativePath(string? value, string fallback)
    {
        // Backslashes become forward slashes before the outer slashes are trimmed, so "
        // \static\tables\ " becomes "static/tables". Blank input or only slashes gives the
        // fallback.
        var normalized = (value ?? string.Empty).Trim().Replace('\\', '/').Trim('/');
        return string.IsNullOrWhiteSpace(normalized)
            ? fallback
            : normalized;
    }

    internal static string NormalizeLogicalPath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Accepts either slash, trims each segment, drops empty ones and joins with backslashes,
        // so "a/ b //c" becomes "a\b\c". Input of only separators gives an empty string.
        var segments = value
            .Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return segments.Length == 0
            ? string.Empty
            : string.Join("\\", segments);
    }

    internal static string NormalizeCacheVersion(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        // Blank or missing text gives "1"; other values are only trimmed.
        return string.IsNullOrWhiteSpace(normalized)
            ? "1"
            : normalized;
    }

    internal static string NormalizeAbsoluteBaseUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Relative text, unparseable text and non-http(s) schemes all give an empty string.
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri))
        {
            return string.Empty;
        }

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return string.Empty;
        }

        var normalized = uri.IsDefaultPort
            ? uri.Scheme + "://" + uri.Host
            : $"{uri.Scheme}://{uri.Host}:{uri.Port}";

        // Unlike NormalizeAbsoluteAppBaseUrl, the result never ends with a slash.
        var path = uri.AbsolutePath.TrimEnd('/');
        return string.IsNullOrWhiteSpace(path) || path == "/"
            ? normalized
            : normalized + path;
    }

    internal static string NormalizeAbsoluteAppBaseUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri))
        {
            return string.Empty;
        }

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return string.Empty;
        }

        var root = uri.IsDefaultPort
            ? uri.Scheme + "://" + uri.Host
            : $"{uri.Scheme}://{uri.Host}:{uri.Port}";

        var path = string.IsNullOrWhiteSpace(uri.AbsolutePath)
            ? "/"
            : uri.AbsolutePath;

        if (!path.EndsWith("/", StringComparison.Ordinal))
        {
            path += "/";
        }

        return root + path;
    }

    internal static string ResolveApiBaseAddress(DravaZoWebHostMode hostMode, string baseAddress)
    {
        var normalized = NormalizeAbsoluteAppBaseUrl(baseAddress);
        // ClientOnly mode, or a base that fails to normalize, uses the normalized base as the API
        // base.
        if (hostMode != DravaZoWebHostMode.Server || string.IsNullOrWhiteSpace(normalized))
        {
            return normalized;
        }

        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
        {
            return normalized;
        }

        var path = string.IsNullOrWhiteSpace(uri.AbsolutePath) ? "/" : uri.AbsolutePath;
        var trimmed = path.TrimEnd('/');
        // Takes the parent of the last path segment. "/app/client/" trims to "/app/client", whose
        // last slash is at index 4, so the result is "/app/". "/app/" trims to "/app" with its
        // slash at index 0, which falls back to "/".
        var parentPath = string.IsNullOrWhiteSpace(trimmed)
            ? "/"
            : (trimmed.LastIndexOf('/') is var index && index > 0
                ? trimmed[..(index + 1)]
                : "/");

        var root = uri.IsDefaultPort
            ? uri.Scheme + "://" + uri.Host
            : $"{uri.Scheme}://{uri.Host}:{uri.Port}";

        return NormalizeAbsoluteAppBaseUrl(root + parentPath);
    }

    internal static string CombineAbsoluteBaseUrl(string baseAddress, string relativePath)
    {
        var normalizedBaseAddress = NormalizeAbsoluteAppBaseUrl(baseAddress);
        var normalizedRelativePath = (relativePath ?? string.Empty).Trim();
        // With no usable base, the trimmed relative path comes back unchanged and may stay
        // relative.
        if (string.IsNullOrWhiteSpace(normalizedBaseAddress))
        {
            return normalizedRelativePath;
        }

        // A blank relative path gives the base itself.
        if (string.IsNullOrWhiteSpace(normalizedRelativePath))
        {
            return normalizedBaseAddress;
        }

        return new Uri(new Uri(normalizedBaseAddress, UriKind.Absolute), normalizedRelativePath.TrimStart('/')).ToString();
    }

    internal static bool IsLocalHostUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // Host is compared ignoring case, so "LocalHost" counts.
        if (string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Other hosts count only when they parse as a loopback IP literal such as 127.0.0.1. Names
        // that merely contain one do not count.
        return IPAddress.TryParse(uri.Host, out var address) && IPAddress.IsLoopback(address);
    }
}

/// <summary>
/// A settable copy of DravaZoWebSettings for handing to the data-table worker. ToSettings
/// normalizes everything again, so values set from outside are cleaned the same way as
/// configuration.
/// </summary>
public sealed class DravaZoDataTableWorkerSettings
{
    public DravaZoWebHostMode DravaZoWebHostMode { get; set; }

    public string DravaZoWebDataTableStaticRoot { get; set; } = "data/tables";

    public string DravaZoWebDataTableRepository { get; set; } = string.Empty;

    public string DravaZoWebDataTableGroup { get; set; } = string.Empty;

    public string DravaZoWebDataTableCacheVersion { get; set; } = "1";

    public bool HideDataTablePopup { get; set; }

    public bool HideEditorInlinePopup { get; set; }

    public MessageEditor.EditorHoverAdornerPlacementMode EditorInlinePopupSide { get; set; } = MessageEditor.EditorHoverAdornerPlacementMode.AuthoritativeOrderSegmentFocus;

    public string DravaZoWebLicensingPurchaseUrl { get; set; } = DravaZoWebLicensingDefaults.PurchaseUrl;

    public string DravaZoWebLicensingRecaptchaSiteKey { get; set; } = DravaZoWebLicensingDefaults.RecaptchaSiteKey;

    public string DravaZoWebLicensingUnlockTokenPublicKeyPem { get; set; } = DravaZoWebLicensingDefaults.UnlockTokenPublicKeyPem;

    public string DravaZoWebLicensingGatewayBaseUrl { get; set; } = string.Empty;

    public string BaseAddress { get; set; } = string.Empty;

    public string ApiBaseAddress { get; set; } = string.Empty;

    public DravaZoWebSettings ToSettings()
    {
        var normalizedBaseUrl = DravaZoWebSettings.NormalizeAbsoluteAppBaseUrl(BaseAddress);
        // A non-blank API base set from outside is kept as given after normalization. Only a blank
        // one is derived from the base address and host mode.
        var normalizedApiBaseUrl = DravaZoWebSettings.NormalizeAbsoluteAppBaseUrl(ApiBaseAddress);
        return new DravaZoWebSettings
        {
            DravaZoWebHostMode = DravaZoWebHostMode,
            DravaZoWebDataTableStaticRoot = DravaZoWebSettings.NormalizeRelativePath(DravaZoWebDataTableStaticRoot, "data/tables"),
            DravaZoWebDataTableRepository = DravaZoWebSettings.NormalizeLogicalPath(DravaZoWebDataTableRepository),
            DravaZoWebDataTableGroup = DravaZoWebSettings.NormalizeLogicalPath(DravaZoWebDataTableGroup),
            DravaZoWebDataTableCacheVersion = DravaZoWebSettings.NormalizeCacheVersion(DravaZoWebDataTableCacheVersion),
            HideDataTablePopup = HideDataTablePopup,
            HideEditorInlinePopup = HideEditorInlinePopup,
            EditorInlinePopupSide = EditorInlinePopupSide,
            DravaZoWebLicensingPurchaseUrl = DravaZoWebLicensingPurchaseUrl ?? DravaZoWebLicensingDefaults.PurchaseUrl,
            DravaZoWebLicensingRecaptchaSiteKey = DravaZoWebLicensingRecaptchaSiteKey ?? DravaZoWebLicensingDefaults.RecaptchaSiteKey,
            DravaZoWebLicensingUnlockTokenPublicKeyPem = DravaZoWebLicensingUnlockTokenPublicKeyPem ?? DravaZoWebLicensingDefaults.UnlockTokenPublicKeyPem,
            DravaZoWebLicensingGatewayBaseUrl = DravaZoWebSettings.NormalizeAbsoluteBaseUrl(DravaZoWebLicensingGatewayBaseUrl),
            BaseAddress = normalizedBaseUrl,
            ApiBaseAddress = string.IsNullOrWhiteSpace(normalizedApiBaseUrl)
                ? DravaZoWebSettings.ResolveApiBaseAddress(DravaZoWebHostMode, normalizedBaseUrl)
                : normalizedApiBaseUrl
        };
    }
}

/// <summary>
/// Each property is nullable, so an unset value stays distinct from false or an empty string.
/// </summary>
internal sealed class DravaZoWebGeneralSettings
{
    public string? WorkflowDirectoryImportMode { get; set; }

    public string? DravaZoWebDataTableRepository { get; set; }

    public string? DravaZoWebDataTableGroup { get; set; }

    public bool? HideDataTablePopup { get; set; }

    public bool? HideEditorInlinePopup { get; set; }

    public string? EditorInlinePopupSide { get; set; }

    public string? DravaZoWebLicensingGatewayBaseUrl { get; set; }
}

/// <summary>
/// ClientOnly is the default for an unset property and ParseHostMode's fallback. Only Server
/// changes how ApiBaseAddress is derived.
/// </summary>
public enum DravaZoWebHostMode
{
    ClientOnly = 0,
    Server = 1
}

/// <summary>
/// Fallback licensing values used when configuration lacks the matching key, or when a
/// worker-settings value is null.
/// </summary>
internal static class DravaZoWebLicensingDefaults
{
    public const string GatewayBaseUrl = "https://www.licensing-vendor.example";
    public const string PurchaseUrl = "https://www.licensing-vendor.example/purchase.html";
    public const string RecaptchaSiteKey = "RECAPTCHA_SITE_KEY_PLACEHOLDER";
    public const string UnlockTokenPublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAujY1ff+mq3hLuZ7hIAtw\r\nP3ojlj4Cm/dusWQybL+SEqEL9hWohcr7Uf7soC19ipOJcNkp34RGO4oh7D+7iwC2\r\nY2ppnSpZOEEKpPYlNekyDflrTNLo5j35DBzpfmZWE0teac92uu7BenC0ej7mpTKw\r\ntJ0IQcZf/z8QVpq0oGPOGYpLH0h+PJG2D0by2aXGTcqEe6z4cZ3I4d2tkqU4wEod\r\n4ZdKh5lhvTU4xMKdonKaHLTRz+9Jq99XYDXHGG2zu3Ae2xnmn7goeI8/kqrOgMQX\r\nXVCO0v6NNQ4zvtJGjTuW7Mz2jYXpKrPCgVV6L0JnUlQ6Gge0N5822LXNYtxIULQO\r\nKQIDAQAB\r\n-----END PUBLIC KEY-----";
}
