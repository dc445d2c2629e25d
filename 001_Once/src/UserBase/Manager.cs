/*
 * Keeps one signed licence payload for this machine and exposes its fields as bindable properties.
 * A payload arrives from the licence server (LoadFromRemote), from pasted text
 * (InstallFromPayload) or from the local file (LoadFromFile). Each of these paths runs
 * TryVerifyPayload, which decrypts the envelope and checks its signature. SetDocument then swaps
 * in the parsed JsonDocument and keeps the raw envelope text for saving and for later server
 * calls. Getters read that shared Document and judge expiry against CurrentDate, which
 * UpdateServerAndTime can replace with a server-supplied time.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Nornevia.CloudStorage;
using Once.VideoAnalyser.Localization;

namespace Once.UserBase;

/// <summary>
/// Implements INotifyPropertyChanged so UI bindings re-read licence fields whenever a new document
/// is installed or the reference date changes.
/// </summary>
public class Manager : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;
    
    /// <summary>
    /// CallerMemberName fills in the calling property's name; SetDocument passes null explicitly,
    /// which binding listeners treat as "every property changed".
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    
    /// <summary>
    /// Takes an explicit name so one member can announce a change on behalf of another, as the
    /// CurrentDate setter does for IsLicenceExpired.
    /// </summary>
    protected void NotifyPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    
    /// <summary>
    /// Defaults to console output; callers may assign any sink, and every instance method logs
    /// through it.
    /// </summary>
    public Action<string> Log = Console.WriteLine;
    /// <summary>
    /// Path of the saved signed envelope; the default is relative, so it resolves against the
    /// process working directory.
    /// </summary>
    private readonly string LocalFilePath;
    /// <summary>
    /// Decrypted, verified licence JSON; owned by this instance and disposed in SetDocument when it
    /// is replaced. Null until a payload loads.
    /// </summary>
    private JsonDocument Document;
    /// <summary>
    /// The signed envelope exactly as received or pasted, not the decrypted text; this is what gets
    /// written to disk and posted to the magic-login endpoint.
    /// </summary>
    private string RawPayload;
    /// <summary>
    /// Key handed to Crypto.VerifyData when checking the decrypted licence text.
    /// </summary>
    private readonly string PublicKey;
    /// <summary>
    /// Sent as the "api-key" header on every licence-server request.
    /// </summary>
    private readonly string ApiKey;

    /// <summary>
    /// Starts as the local clock and is overwritten only through UpdateServerAndTime, so a wrong
    /// local clock counts until that call succeeds.
    /// </summary>
    private DateTime currentDate = DateTime.Now;
    
    /// <summary>
    /// Only stores settings; nothing is read from disk or network until LoadFromFile,
    /// LoadFromRemote or InstallFromPayload is called.
    /// </summary>
    public Manager(
        string remoteAddress = "https://licensing.vendor.example", 
        string apiKey = "YOUR_API_KEY",
        string signatureVerificationKey = "YOUR_SIGNATURE_VERIFICATION_KEY",
        string localFilePath = "signed_payload.txt"
        )
    {
        LocalFilePath = localFilePath;
        RemoteAddress = remoteAddress;
        PublicKey = signatureVerificationKey;
        ApiKey = apiKey;
    }
    
    
    /// <summary>
    /// This and the following string getters delegate to GetString, so a missing document or key
    /// yields an empty string rather than an exception.
    /// </summary>
    public string UserName
    {
        get => GetString("User", "Name");
    }
    
    public string UserLastname
    {
        get => GetString("User", "Lastname");
    }
    
    public string UserPhone
    {
        get => GetString("User", "Phone");
    }
    
    public string UserCountry
    {
        get => GetString("User", "Country");
    }
    
    public string UserEmail
    {
        get => GetString("User", "Email");
    }
    
    public string LicenceId
    {
        get => GetString("Licence", "Id");
    }
    
    /// <summary>
    /// RoundtripKind honours a trailing Z or offset in the stored text, and ToLocalTime puts the
    /// value on the same local basis as CurrentDate for comparisons.
    /// </summary>
    public DateTime LicenceEndTime
    {
        get
        {
            if (Document is null)
            {
                return default;
            }
            return DateTime.Parse(GetString("Licence", "EndTime"), null, DateTimeStyles.RoundtripKind).ToLocalTime();
        }
    }
    
    public string LicenceToken
    {
        get => GetString("Licence", "Token");
    }
    
    public string LicenceSwitchToken
    {
        get => GetString("Licence", "SwitchToken");
    }
    
    public string LicenceMachineId
    {
        get => GetString("Licence", "MachineId");
    }

    /// <summary>
    /// Walks Licence.Product.Name with no try block; only the no-document case is handled here.
    /// </summary>
    public string LicenceProductName
    {
        get
        {
            if (Document is null)
            {
                return "";
            }
            return Document.RootElement.GetProperty("Licence").GetProperty("Product").GetProperty("Name").GetString();
        }
    }

    /// <summary>
    /// Names are lower-cased so callers can compare case-insensitively; for example a stored
    /// ["Export"] comes back as ["export"]. Any missing property or non-array value lands in the
    /// catch and yields an empty list.
    /// </summary>
    public IEnumerable<string> ProductFeatureList
    {
        get
        {
            try
            {
                if (Document is null)
                {
                    return [];
                }
                var list = new List<string>();
                var v = Document.RootElement.GetProperty("Licence").GetProperty("Product").GetProperty("Features");
                list.AddRange(v.EnumerateArray().Select(e => e.GetString().ToLower()));
                return list;
            }
            catch
            {
                return [];
            }
        }
    }

    public bool AddWatermarkToExportWithDrawings
    {
        // True only for one product name, ignoring case; with no document the name is "" and the
        // result is false.
        get => LicenceProductName.Equals("AlraLia Analyser Partners", StringComparison.OrdinalIgnoreCase);
    }
    
    /// <summary>
    /// Gates a feature on three things: a loaded document, not expired, and a case-insensitive name
    /// match. For example, "EXPORT" matches a stored "Export" because both sides are lower-cased.
    /// </summary>
    public bool LicenceProductIsFeatureAvailable(string feature)
    {
        if (Document is null)
        {
            return false;
        }

        if (IsLicenceExpired)
        {
            return false;
        }

        var v = Document.RootElement.GetProperty("Licence").GetProperty("Product").GetProperty("Features");
        if (v.EnumerateArray().Select(e => e.GetString().ToLower()).Contains(feature.ToLower()))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Top-level field of the decrypted licence, separate from Licence.EndTime; it bounds how long
    /// this downloaded copy is accepted.
    /// </summary>
    public DateTime DownloadedExpirationTime
    {
        get
        {
            if (Document is null)
            {
                return default;
            }
            return DateTime.Parse(Document.RootElement.GetProperty("DownloadedExpirationTime").GetString(), null, DateTimeStyles.RoundtripKind).ToLocalTime();
        }
    }
    
    /// <summary>
    /// Either date earlier than CurrentDate counts as expired. With no document both dates are
    /// DateTime default, so this reads true. Example: an EndTime next year with a
    /// DownloadedExpirationTime of yesterday still gives true.
    /// </summary>
    public bool IsLicenceExpired
    {
        get
        {
            return DownloadedExpirationTime < CurrentDate || LicenceEndTime < CurrentDate;
        }
    }
    
    /// <summary>
    /// Two-level lookup, section s and then key k; any exception, such as a missing key, a
    /// non-object section or a non-string value, collapses to "".
    /// </summary>
    public string GetString(string s, string k)
    {
        if (Document is null)
        {
            return "";
        }
        try 
        {
            return Document.RootElement.GetProperty(s).GetProperty(k).GetString();
        }
        catch
        {
            return "";
        }
    }
    
    /// <summary>
    /// Same lookup on a caller-supplied document, used while a payload is still being checked and
    /// before it becomes Document.
    /// </summary>
    static string GetString(JsonDocument document, string s, string k)
    {
        try 
        {
            return document.RootElement.GetProperty(s).GetProperty(k).GetString();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Asks the server to release the installed licence token; local Document and the payload file
    /// are left untouched. Returns (success, message).
    /// </summary>
    public async Task<(bool, string)> DeactivateLicenceOnRemote()
    {
        // The token comes from the loaded document, so with nothing loaded this returns the
        // missing-token error before any request is made.
        var licenceKey = LicenceToken;
        if (string.IsNullOrEmpty(licenceKey))
        {
            return (false, Labels.GetLabel("LicenceActivationError_LicenceTokenMissing"));
        }

        var address = RemoteAddress + "/v1/licence/deactivate";
        HttpResponseMessage response;
        try
        {
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Add("api-key", ApiKey);
            var formContent = new MultipartFormDataContent
            {
                { new StringContent(licenceKey), "LicenceToken" }
            };
            Log("DeactivateLicenceOnRemote - sending request from machine " + MachineId.Get("Once.Salt"));
            response = await client.PostAsync(address, formContent);
        }
        catch (Exception ex)
        {
            Log("DeactivateLicenceOnRemote - " + ex);
            return (false, "An error has occured");
        }

        // On an error status, the body is read as JSON and its "message" string is returned; "?"
        // is returned when that field is absent.
        if (!response.IsSuccessStatusCode)
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var message = "?";
            if (doc != null)
            {
                if (doc.RootElement.TryGetProperty("message", out var messageValue))
                {
                    message = messageValue.GetString();
                }
            }
            Log("DeactivateLicenceOnRemote - !IsSuccessStatusCode: " + message);
            return (false, message);
        }

        // No local state changed, but bindings are told to re-read expiry.
        NotifyPropertyChanged(nameof(IsLicenceExpired));
        
        return (true, "Success!");
    }

    /// <summary>
    /// Downloads a fresh signed envelope for a token and this machine, then installs it in memory
    /// through LoadFromString. It does not save to disk; callers such as
    /// GetDashboardMagicLoginUrlAsync and the cloud client's loadLicence call SaveToFile
    /// afterwards.
    /// </summary>
    public async Task<(bool, string)> LoadFromRemote(string token = null, double timeoutSeconds = 30, CancellationToken cancellationToken = default)
    {
        // With no token given, the installed licence's token is reused, which needs a loaded
        // document.
        if (string.IsNullOrEmpty(token))
        {
            if (Document is null)
            {
                return (false, "Unable to fetch licence");
            }
            token = LicenceToken;
        }

        var address = RemoteAddress + "/v1/licence/download";
        HttpResponseMessage response;
        try
        {
            // HttpClient.SendAsync does not honor CancellationToken reliably, so wrap the request
            // in a request-scoped linked cancellation that both the caller and a Task.Delay timeout
            // can trigger
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The same timeout is applied three ways: the linked token, HttpClient.Timeout and the
            // Task.Delay race below.
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

            using var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(timeoutSeconds)
            };
            client.DefaultRequestHeaders.Add("api-key", ApiKey);
            var formContent = new MultipartFormDataContent
            {
                { new StringContent(token), "LicenceToken" },
                { new StringContent(MachineId.Get("Once.Salt")), "MachineId" }
            };

            Log("LoadFromRemote - sending request from machine " + MachineId.Get("Once.Salt"));

            var httpTask = client.PostAsync(address, formContent, cts.Token);
            // The delay watches only the caller's token, not cts, so it keeps running as an
            // independent deadline.
            var delayTask = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds), cancellationToken);

            // WhenAny never throws; it just reports which task finished first.
            var completedTask = await Task.WhenAny(httpTask, delayTask);
            if (completedTask == delayTask)
            {
                // Cancels the still-pending post so it does not keep running after this method has
                // returned.
                cts.Cancel();
                Log("LoadFromRemote - timeout reached");
                return (false, "Request timed out");
            }
            // Awaiting here rethrows any failure of the request; cancellation and HttpClient
            // timeouts surface as OperationCanceledException subclasses and land in the first
            // catch.
            response = await httpTask;
        }
        catch (OperationCanceledException)
        {
            Log("LoadFromRemote - operation cancelled");
            return (false, "Operation cancelled");
        }
        catch (Exception ex)
        {
            Log("LoadFromRemote - " + ex);
            return (false, "An error has occured");
        }

        // Only a JSON object body counts as a real server answer. In that case the server has
        // refused the licence, so the local payload file is deleted. A non-JSON error page leaves
        // the file in place. Example: an error status with {"message":"x"} removes the file and
        // returns "x".
        if (!response.IsSuccessStatusCode)
        {
            var responseContent = await response.Content.ReadAsStringAsync();
            var message = "?";
            var isJsonError = false;
            try
            {
                using var doc = JsonDocument.Parse(responseContent);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (doc.RootElement.TryGetProperty("message", out var messageValue) && messageValue.ValueKind == JsonValueKind.String)
                    {
                        message = messageValue.GetString();
                    }
                    isJsonError = true;
                }
            }
            catch (JsonException ex)
            {
                Log("LoadFromRemote - malformed error response: " + ex.Message);
            }
            if (!isJsonError)
            {
                return (false, "Unable to read server response");
            }
            Log("LoadFromRemote - !IsSuccessStatusCode: " + message);
            // Only the file is removed; the in-memory Document and RawPayload stay as they were.
            RemovePayloadFile();
            return (false, message);
        }

        // A successful body must itself be a signed envelope; malformed JSON or base64 makes
        // LoadFromString throw, which is handled below.
        var rawdata = await response.Content.ReadAsStringAsync();
        Log("LoadFromRemote - received response, length: " + (rawdata?.Length ?? 0));
        try
        {
            if (!LoadFromString(rawdata))
            {
                return (false, "Unable to load licence from received data");
            }
        }
        catch (Exception ex)
        {
            Log("LoadFromRemote - malformed licence response: " + ex.Message);
            return (false, "Unable to load licence from received data");
        }
        return (true, "Success!");
    }

    /// <summary>
    /// Returns (success, url, error). The payload file is lazily loaded if nothing is in memory.
    /// When the server reports an expired downloaded payload, the licence is re-downloaded, saved
    /// and the request retried exactly once.
    /// </summary>
    public async Task<(bool, string, string)> GetDashboardMagicLoginUrlAsync(double timeoutSeconds = 30, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(RawPayload) && CheckIfPayloadFileExists())
        {
            LoadFromFile();
        }
        if (string.IsNullOrEmpty(RawPayload))
        {
            return (false, null, "no licence payload installed");
        }

        var result = await RequestMagicLoginLinkAsync(timeoutSeconds, cancellationToken);
        var success = result.Item1;
        var url = result.Item2;
        var error = result.Item3;

        // Matching is a substring test on the server's message text; every other failure is
        // returned unchanged.
        if (!success && error != null && error.Contains("downloaded payload has expired"))
        {
            Log("GetDashboardMagicLoginUrlAsync - downloaded payload expired, re-downloading licence");
            var (loaded, loadError) = await LoadFromRemote(null, timeoutSeconds, cancellationToken);
            if (!loaded)
            {
                return (false, null, loadError);
            }
            // The retry uses the freshly loaded in-memory RawPayload whether or not this save
            // succeeded.
            SaveToFile();
            var retryResult = await RequestMagicLoginLinkAsync(timeoutSeconds, cancellationToken);
            success = retryResult.Item1;
            url = retryResult.Item2;
            error = retryResult.Item3;
        }

        return (success, url, error);
    }

    /// <summary>
    /// Posts the raw signed envelope as a JSON body, with the machine id in the query string, and
    /// expects {"url": ...} back.
    /// </summary>
    private async Task<(bool, string, string)> RequestMagicLoginLinkAsync(double timeoutSeconds, CancellationToken cancellationToken)
    {
        // Prefers the machine id bound in the licence and falls back to the computed id when no
        // document is loaded or the field is empty.
        var machineId = LicenceMachineId;
        if (string.IsNullOrEmpty(machineId))
        {
            machineId = MachineId.Get("Once.Salt");
        }

        var address = RemoteAddress + "/v1/licence/magic-login?machineid=" + Uri.EscapeDataString(machineId);
        string responseContent = null;
        var isSuccessStatus = false;

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

            using var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(timeoutSeconds)
            };
            client.DefaultRequestHeaders.Add("api-key", ApiKey);

            Log("RequestMagicLoginLinkAsync - sending request from machine " + machineId);

            // The response is disposed when the try block ends, which is why its body and status
            // are copied into locals first.
            using var response = await client.PostAsync(address, new StringContent(RawPayload, Encoding.UTF8, "application/json"), cts.Token);
            responseContent = await response.Content.ReadAsStringAsync();
            isSuccessStatus = response.IsSuccessStatusCode;
        }
        catch (OperationCanceledException)
        {
            Log("RequestMagicLoginLinkAsync - cancelled or timed out");
            return (false, null, "Request timed out");
        }
        catch (Exception ex)
        {
            Log("RequestMagicLoginLinkAsync - " + ex);
            return (false, null, "An error has occured");
        }

        // A success status still needs a non-empty string "url"; otherwise the result is "Unable
        // to read server response". The "status" field is only logged.
        if (isSuccessStatus)
        {
            try
            {
                using var doc = JsonDocument.Parse(responseContent);
                if (doc.RootElement.TryGetProperty("url", out var urlValue)
                    && urlValue.ValueKind == JsonValueKind.String
                    && !string.IsNullOrEmpty(urlValue.GetString()))
                {
                    var status = doc.RootElement.TryGetProperty("status", out var statusValue)
                        ? statusValue.GetString() ?? "?"
                        : "?";
                    Log("RequestMagicLoginLinkAsync - magic link issued, status: " + status);
                    return (true, urlValue.GetString(), null);
                }
            }
            catch (JsonException ex)
            {
                Log("RequestMagicLoginLinkAsync - malformed success response: " + ex.Message);
            }
            return (false, null, "Unable to read server response");
        }

        // Error path: a string "message" inside a JSON object is returned; a non-JSON body keeps
        // "?".
        var message = "?";
        try
        {
            using var doc = JsonDocument.Parse(responseContent);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("message", out var messageValue)
                && messageValue.ValueKind == JsonValueKind.String)
            {
                message = messageValue.GetString();
            }
        }
        catch (JsonException)
        {
        }

        Log("RequestMagicLoginLinkAsync - !IsSuccessStatusCode: " + message);
        return (false, null, message);
    }
    
    /// <summary>
    /// Persists whatever envelope is currently in memory; returns false when nothing has been
    /// loaded.
    /// </summary>
    public bool SaveToFile()
    {
        return SaveToFile(RawPayload);
    }

    /// <summary>
    /// Takes the payload explicitly so InstallFromPayload can write a candidate to disk before it
    /// becomes the in-memory document.
    /// </summary>
    private bool SaveToFile(string rawPayload)
    {
        if (string.IsNullOrEmpty(rawPayload) || string.IsNullOrEmpty(LocalFilePath))
        {
            return false;
        }

        // Write the payload to a temp file and atomically replace the final file, so a crash
        // or write failure can never leave a truncated/corrupt local licence file behind
        var tempPath = LocalFilePath + ".tmp";
        try
        {
            // FileMode.Create truncates any temp file left by an earlier failed run.
            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
            using (var writer = new StreamWriter(stream, Encoding.UTF8))
            {
                writer.Write(rawPayload);
                writer.Flush();
                // Flush(true) pushes the bytes to the physical disk before the rename, so the
                // replaced file is complete.
                stream.Flush(true);
            }
            // File.Replace needs the destination to exist already, so the first save uses Move
            // instead.
            if (File.Exists(LocalFilePath))
            {
                // A null backup name means no backup copy of the old file is kept.
                File.Replace(tempPath, LocalFilePath, null);
            }
            else
            {
                File.Move(tempPath, LocalFilePath);
            }
        }
        catch (Exception ex)
        {
            Log("SaveToFile - failed: " + ex.Message);
            return false;
        }
        finally
        {
            // After a successful Move or Replace the temp path no longer exists, so this only
            // cleans up after a failure. Its own errors are swallowed so they cannot change the
            // result.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
            }
        }
        return true;
    }

    /// <summary>
    /// Any failure, whether a missing file, bad JSON, a bad signature or a wrong key, ends with the
    /// file being deleted and false returned. A payload that verifies but is expired or bound to
    /// another machine still loads here, because LoadFromString checks neither.
    /// </summary>
    public bool LoadFromFile()
    {
        try
        {
            var rawPayload = File.ReadAllText(LocalFilePath, Encoding.UTF8);
            if (LoadFromString(rawPayload))
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            Log("LoadFromFile - failed: " + ex.Message);
        }

        try
        {
            RemovePayloadFile();
        }
        catch (Exception ex)
        {
            Log("LoadFromFile - failed to remove corrupt payload: " + ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Returns false when no path is configured instead of probing an empty path.
    /// </summary>
    public bool CheckIfPayloadFileExists()
    {
        var isInstalled = false;
        if (!string.IsNullOrEmpty(LocalFilePath))
        {
            isInstalled = File.Exists(LocalFilePath);
        }
        return isInstalled;
    }

    /// <summary>
    /// Removes invisible/control characters that can be accidentally introduced when the
    /// payload is copied (and therefore transcoded) through a clipboard.
    /// </summary>
    public static string NormalizePayloadText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            switch (c)
            {
                case '\uFEFF': // BOM
                case '\u200B': // ZERO WIDTH SPACE
                case '\u200C': // ZERO WIDTH NON-JOINER
                case '\u200D': // ZERO WIDTH JOINER
                case '\u2060': // WORD JOINER
                    continue;
                default:
                    sb.Append(c);
                    break;
            }
        }

        // Trimming after the invisible characters are removed also drops whitespace that sat
        // beside them.
        var normalized = sb.ToString().Trim();

        // Strip surrounding quotes in case the payload was copied along with quotes
        if (normalized.Length >= 2)
        {
            var first = normalized[0];
            var last = normalized[^1];
            if ((first == '"' && last == '"') || (first == '\'' && last == '\''))
            {
                normalized = normalized.Substring(1, normalized.Length - 2).Trim();
            }
        }
        return normalized;
    }

    /// <summary>
    /// A cheap shape test only; it neither parses nor verifies the payload.
    /// </summary>
    public static bool LooksLikeSignedPayload(string text)
    {
        return NormalizePayloadText(text).StartsWith("{", StringComparison.Ordinal);
    }

    /// <summary>
    /// Installs pasted text in this order: normalise, verify signature, check machine binding,
    /// check required fields, check expiry, save to disk, and only then replace Document. Memory
    /// therefore changes only after the file is written. Returns (success, message).
    /// </summary>
    public (bool, string) InstallFromPayload(string rawPayload)
    {
        rawPayload = NormalizePayloadText(rawPayload);
        if (!rawPayload.StartsWith("{", StringComparison.Ordinal))
        {
            return (false, "Invalid licence payload");
        }

        // Declared outside the try blocks so the finally can dispose it on every exit.
        var verifiedDocument = default(JsonDocument);
        try
        {
            // TryVerifyPayload throws on malformed JSON, bad base64 or missing envelope fields;
            // all of these map to the same invalid-payload message.
            if (!TryVerifyPayload(rawPayload, out verifiedDocument))
            {
                Log("InstallFromPayload - payload rejected (invalid protocol or signature), length: " + rawPayload.Length);
                return (false, "Invalid licence payload");
            }
        }
        catch (Exception ex)
        {
            Log("InstallFromPayload - malformed payload: " + ex.Message);
            return (false, "Invalid licence payload");
        }

        try
        {
            var boundMachineId = GetString(verifiedDocument, "Licence", "MachineId");
            // Ordinal, exact comparison against the id computed for this machine, so a payload
            // generated elsewhere is refused before it is saved.
            if (!string.Equals(boundMachineId, MachineId.Get("Once.Salt"), StringComparison.Ordinal))
            {
                Log("InstallFromPayload - payload is bound to another machine: " + boundMachineId);
                return (false, "Licence payload was generated for a different machine");
            }

            var productName = verifiedDocument.RootElement.GetProperty("Licence").GetProperty("Product").GetProperty("Name").GetString();
            // An absent EndTime or DownloadedExpirationTime gives "" here, DateTime.Parse throws,
            // and the outer catch reports missing fields. Parsing mirrors the property getters, so
            // these checks agree with IsLicenceExpired.
            var licenceEndTime = DateTime.Parse(GetString(verifiedDocument, "Licence", "EndTime"), null, DateTimeStyles.RoundtripKind).ToLocalTime();
            var downloadedExpirationTime = DateTime.Parse(verifiedDocument.RootElement.GetProperty("DownloadedExpirationTime").GetString(), null, DateTimeStyles.RoundtripKind).ToLocalTime();

            // reject a payload that is clearly not a licence (no product or no expiration dates):
            // default DateTimes would otherwise slip through the expiration checks below
            if (string.IsNullOrEmpty(productName) || licenceEndTime == default || downloadedExpirationTime == default)
            {
                Log("InstallFromPayload - payload is missing required fields (Product.Name, Licence.EndTime or DownloadedExpirationTime)");
                return (false, "Invalid licence payload");
            }

            // the licence itself has expired
            if (licenceEndTime < CurrentDate)
            {
                Log("InstallFromPayload - payload is expired (licence end time: " + licenceEndTime + ", downloaded expiration time: " + downloadedExpirationTime + ")");
                return (false, "licence has expired");
            }

            // licence is still valid but the alternate download window has passed
            if (downloadedExpirationTime < CurrentDate)
            {
                Log("InstallFromPayload - payload download window has expired (licence end time: " + licenceEndTime + ", downloaded expiration time: " + downloadedExpirationTime + ")");
                return (false, "This licence payload is too old, please request a new one");
            }

            // Only a failed write to disk can stop the install after validation passes.
            if (!SaveToFile(rawPayload))
            {
                return (false, "Error saving payload. Please check permissions on application folder");
            }

            SetDocument(verifiedDocument, rawPayload);
            Log("InstallFromPayload - installed licence " + GetString(verifiedDocument, "Licence", "Id"));
            return (true, "Success!");
        }
        catch (Exception ex)
        {
            Log("InstallFromPayload - payload is missing required fields: " + ex.Message);
            return (false, "Invalid licence payload");
        }
        finally
        {
            // After a successful install Document is this same object, so it is kept; on every
            // earlier return the verified document was never installed and is disposed here.
            if (verifiedDocument is not null && Document != verifiedDocument)
            {
                verifiedDocument.Dispose();
            }
        }
    }
    
    /// <summary>
    /// Deletes only the file; the in-memory document remains. A delete failure propagates to the
    /// caller.
    /// </summary>
    public void RemovePayloadFile()
    {
        if (CheckIfPayloadFileExists())
        {
            File.Delete(LocalFilePath);
            Log("RemovePayloadFile - removed payload file");
        }
    }
    
    /// <summary>
    /// Returns (worker, token, error) from the server for this licence and machine.
    /// EnsureSuccessStatusCode turns an error status into the HttpRequestException caught below,
    /// while JSON or missing-field errors propagate to the caller.
    /// </summary>
    public async Task<(string, string, string)> GetAutocamWorker()
    {
        var address = $"{RemoteAddress}/v1/autocam/worker" +
                      $"?licenceId={GetString("Licence", "Id")}&machineId={MachineId.Get("Once.Salt")}";

        try
        {
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Add("api-key", ApiKey);
            client.DefaultRequestHeaders.Add("machine-id", MachineId.Get("Once.Salt"));
            var response = await client.GetAsync(address);
            response.EnsureSuccessStatusCode();
            Log("GetAutocamWorker - sending request");
            var rawdata = await response.Content.ReadAsStringAsync();
            Log("GetAutocamWorker - obtained data, length: " + (rawdata?.Length ?? 0));
            using var doc = JsonDocument.Parse(rawdata);
            return (doc.RootElement.GetProperty("Worker").GetString(), doc.RootElement.GetProperty("Token").GetString(), null);
        }
        catch (HttpRequestException ex)
        {
            Log("GetAutocamWorker - error - " + ex);
            return (string.Empty, string.Empty, ex.ToString());
        }
    }
    
    // load licence object from text and check signature
    private bool LoadFromString(string rawdata)
    {
        // Expiry and machine binding are not checked here, and exceptions from TryVerifyPayload
        // propagate to callers, which wrap this call in their own try blocks.
        if (!TryVerifyPayload(rawdata, out var licenceDocument))
        {
            return false;
        }

        SetDocument(licenceDocument, rawdata);
        return true;
    }

    /// <summary>
    /// Expects an envelope with string fields data (base64 ciphertext), iv, signature and protocol,
    /// and accepts only protocol "v1". The key is built from a string literal and the IV from the
    /// UTF-8 bytes of the iv string. The signature covers the decrypted text and is checked before
    /// parsing. On success the caller owns the new document; the envelope document is disposed on
    /// exit.
    /// </summary>
    private bool TryVerifyPayload(string rawdata, out JsonDocument licenceDocument)
    {
        licenceDocument = null;
        using var doc = JsonDocument.Parse(rawdata);
            
        // read values
        var base64 = doc.RootElement.GetProperty("data").GetString();
        var iv = doc.RootElement.GetProperty("iv").GetString();
        var signature = doc.RootElement.GetProperty("signature").GetString();
        var protocol = doc.RootElement.GetProperty("protocol").GetString();
        if (protocol != "v1")
        {
            Log("LoadFromString - invalid signature protocol");
            return false;
        }
        // From here the variable named base64 holds the decrypted licence JSON text, not base64.
        base64 = Crypto.Decrypt(Convert.FromBase64String(base64), Encoding.UTF8.GetBytes("PAYLOAD_KEY_HERE"), Encoding.UTF8.GetBytes(iv));
        if (!Crypto.VerifyData(base64, signature, PublicKey))
        {
            Log("LoadFromString - Crypto.VerifyData failed");
            return false;
        }

        licenceDocument = JsonDocument.Parse(base64);

        return true;
    }

    /// <summary>
    /// Disposing the old document invalidates any JsonElement obtained from it, so callers must not
    /// hold elements across reloads. The null notification tells bindings to refresh every
    /// property.
    /// </summary>
    private void SetDocument(JsonDocument licenceDocument, string rawdata)
    {
        Document?.Dispose();
        Document = licenceDocument;
        RawPayload = rawdata;
        OnPropertyChanged(null);
    }

    /// <summary>
    /// Base for every endpoint URL; set by the constructor and replaced by UpdateServerAndTime when
    /// a probe succeeds.
    /// </summary>
    public string RemoteAddress { get; private set; }

    /// <summary>
    /// The client reads RawPayload through a delegate, so it always sees the latest installed
    /// envelope. Its loadLicence callback re-downloads with the stored token and saves, reporting
    /// true only when both steps succeed.
    /// </summary>
    public CloudStorageClient CreateCloudClient()
    {
        return new CloudStorageClient(
            remoteAddress: RemoteAddress,
            apiKey: ApiKey,
            licenceProvider: () => RawPayload,
            loadLicence: async () =>
            {
                var (loaded, _) = await LoadFromRemote();
                return loaded && SaveToFile();
            })
        {
            Attempts = 3
        };
    }

    /// <summary>
    /// Reference time for every expiry check. The setter is private, so only UpdateServerAndTime
    /// changes it, and each change also re-announces IsLicenceExpired.
    /// </summary>
    public DateTime CurrentDate
    {
        get => currentDate;
        private set
        {
            currentDate = value;
            NotifyPropertyChanged(nameof(CurrentDate));
            NotifyPropertyChanged(nameof(IsLicenceExpired));
        }
    }

    /// <summary>
    /// Probes the licence servers in order. The first responsive one becomes RemoteAddress, and its
    /// Date header, if present, becomes CurrentDate. With no date, public sites are tried, and if
    /// they also fail CurrentDate is left as it was. Returns the probed address, or null.
    /// </summary>
    public async Task<string> UpdateServerAndTime(double timeoutSeconds = 10, CancellationToken cancellationToken = default)
    {
        var result = await ProbeRemoteAsync(timeoutSeconds, cancellationToken);
        var remoteAddress = result.Item1;
        var remoteDate = result.Item2;
        if (!string.IsNullOrEmpty(remoteAddress))
        {
            RemoteAddress = remoteAddress;
        }

        if (remoteDate.HasValue)
        {
            CurrentDate = remoteDate.Value;
        }
        else
        {
            // no responsive licence server, fall back to well-known public time sources
            var time = await FetchTimeFromRemote(
                ["https://google.com", "https://vendor.example"],
                timeoutSeconds,
                cancellationToken);
            if (time.HasValue)
            {
                CurrentDate = time.Value;
            }
        }
        return remoteAddress;
    }

    /// <summary>
    /// Tries candidates in order and returns the first parsable Date header. The status code is not
    /// checked, so even an error response can supply the time. Returns null when none gives a date.
    /// </summary>
    public static async Task<DateTime?> FetchTimeFromRemote(
        IEnumerable<string> remoteCandidates,
        double timeoutSeconds = 10,
        CancellationToken cancellationToken = default)
    {
        foreach (var remote in remoteCandidates)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                using var client = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(timeoutSeconds)
                };

                var httpTask = client.GetAsync(remote, cts.Token);
                var delayTask = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds), cancellationToken);
                var completedTask = await Task.WhenAny(httpTask, delayTask);
                if (completedTask == delayTask)
                {
                    // cancel the in-flight request explicitly before trying the next candidate
                    cts.Cancel();
                    continue;
                }

                var response = await httpTask;
                if (response.Headers.Contains("Date")
                    && DateTime.TryParse(response.Headers.GetValues("Date").First(), out var result))
                {
                    return result;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Tries a fixed list of three licence servers in order and returns the first one that answers
    /// with a success status, together with its Date header if that parses. Returns (null, null)
    /// when every candidate fails or times out.
    /// </summary>
    public static async Task<(string, DateTime?)> ProbeRemoteAsync(
        double timeoutSeconds = 10,
        CancellationToken cancellationToken = default)
    {
        var remoteCandidates = new List<string>
        {
            "https://licensing.vendor.example",
            "https://licensing2.vendor.example",
            "https://licensing3.vendor.example"
        };

        foreach (var remote in remoteCandidates)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

                using var client = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(timeoutSeconds)
                };

                // HttpClient.SendAsync does not consistently honor CancellationToken: a delayed
                // Task.Delay fallback-timeout is the effective timeout when the target host does not respond
                var httpTask = client.SendAsync(new HttpRequestMessage(HttpMethod.Get, remote), cts.Token);
                var delayTask = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds), cancellationToken);

                var completedTask = await Task.WhenAny(httpTask, delayTask);
                if (completedTask == delayTask)
                {
                    cts.Cancel();
                    continue;
                }

                var response = await httpTask;
                // A non-success status falls through to the next candidate without logging.
                if (response.IsSuccessStatusCode)
                {
                    DateTime? responseDate = null;
                    if (response.Headers.Contains("Date") && DateTime.TryParse(response.Headers.GetValues("Date").First(), out var result))
                    {
                        responseDate = result;
                    }
                    return (remote, responseDate);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Being static, this method cannot use the instance Log delegate, so errors go
                // straight to the console.
                Console.WriteLine("* error with " + remote + ": " + ex.Message);
            }
        }
        return (null, null);
    }
    
    /// <summary>
    /// On macOS the file is looked for in Resources, one level above the executable's folder as
    /// laid out in an app bundle; elsewhere it sits next to the executable. Returns "" when the
    /// file is absent.
    /// </summary>
    public static string GetBuildInfo()
    {
        var path = default(string);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            path = Path.Join(Path.GetDirectoryName(Environment.ProcessPath), "..", "Resources", "buildinfo.txt");
        }
        else
        {
            path = Path.Join(Path.GetDirectoryName(Environment.ProcessPath), "buildinfo.txt");
        }

        if (string.IsNullOrEmpty(path))
        {
            return "";
        }
        
        if (!File.Exists(path))
        {
            return "";
        }
        
        return File.ReadAllText(path);
    }

    /// <summary>
    /// Chooses the update-signal URL by OS and process architecture: macOS Arm64 or X64, or Windows
    /// X64. Other combinations leave url null. Returns the trimmed text, or null after logging any
    /// exception to the console.
    /// </summary>
    public static async Task<string> GetAnalyserUpdateVersion()
    {
        string url = null;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
            {
                url = "https://cdn.vendor.example/v4/mac/a64/update_signal.txt";
            }
            else if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
            {
                url = "https://cdn.vendor.example/v4/mac/x64/update_signal.txt";
            }
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
            {
                url = "https://cdn.vendor.example/v4/win/x64/update_signal.txt";
            }
        }
        
        try
        {
            var httpClient = new HttpClient();
            var response = await httpClient.GetStringAsync(url);
            return response.Trim();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error: " + ex.Message);
            return null;
        }
    }
}
