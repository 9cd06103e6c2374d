/*
 * Keeps the program up to date from a signed release manifest. CheckAsync fetches a small JSON
 * manifest, accepts it only if Validate approves its fields and its ECDSA signature over
 * SigningPayload, and returns it only when its version is newer than the running assembly.
 * DownloadAndRestartAsync revalidates it, streams the executable to a temporary file under size
 * limits, lets VerifyAndCommitAsync check the SHA-256 before moving it into place, and starts it
 * with --apply-update, the current path and process id. ApplyAndRestart receives those two values
 * in the new copy, waits for the old process to end, copies itself over the old executable and
 * launches it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace PubgRegionLauncher;

internal static class UpdateService
{
    /// <summary>
    /// Redirects are disabled for every request here, so this address must answer 200 directly; any
    /// other status, a 3xx included, makes CheckAsync return null.
    /// </summary>
    internal static readonly Uri ManifestEndpoint = new("https://bririlia.ru/other/kasbuster/api/update.php");

    /// <summary>
    /// Public key bytes parsed by PublicKeyFactory in Validate; if they do not yield EC parameters,
    /// no manifest can pass.
    /// </summary>
    private const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMUhEb9RU+YADKBxoWzJ052Q5RM2RxPVREZ+l7Bw1x6ei6j8taNX7eGTj/ZUuafKIbdoGk72EZw1J2Hn2nDbRXQ==";

    /// <summary>
    /// 262,144,000 bytes, i.e. 250 MiB, caps both the signed size and the bytes actually
    /// downloaded.
    /// </summary>
    private const long MaximumUpdateSize = 262_144_000;

    internal static async Task<ReleaseManifest?> CheckAsync(CancellationToken token)
    {
        using HttpClientHandler handler = new() { AllowAutoRedirect = false };
        using HttpClient client = new(handler) { Timeout = TimeSpan.FromSeconds(10) };
        using HttpResponseMessage response = await client.GetAsync(ManifestEndpoint, HttpCompletionOption.ResponseHeadersRead, token);
        if (response.StatusCode != HttpStatusCode.OK) return null;
        // A declared length over 64 KiB is refused early; a missing Content-Length compares as
        // false and is left to the read loop's cap.
        if (response.Content.Headers.ContentLength > 64 * 1024) return null;
        using Stream stream = await response.Content.ReadAsStreamAsync(token);
        using MemoryStream buffer = new();
        byte[] chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, token)) > 0) {
            // The check comes before writing: with 61,440 bytes buffered, an 8,192-byte read would
            // reach 69,632 and is refused, while a total of exactly 65,536 is still accepted.
            if (buffer.Length + read > 64 * 1024) return null;
            await buffer.WriteAsync(chunk.AsMemory(0, read), token);
        }
        // Rewinds so the deserializer reads from the start of what was buffered.
        buffer.Position = 0;
        ReleaseManifest? manifest = await JsonSerializer.DeserializeAsync<ReleaseManifest>(buffer, JsonOptions, token);
        // Malformed JSON throws rather than returning null; a parsed but invalid or badly signed
        // manifest yields null.
        if (manifest is null || !Validate(manifest, Convert.FromBase64String(PublicKeyBase64))) return null;
        // An assembly without a version counts as 0.0.0, so any parseable manifest version above
        // that is offered.
        Version current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        return Version.TryParse(manifest.Version, out Version? available) && available > current ? manifest : null;
    }

    internal static bool Validate(ReleaseManifest manifest, byte[] publicKey)
    {
        // Cheap field checks run before any cryptography: the download URL must be HTTPS on the
        // expected host, default port, no user info and one exact path, with any query left
        // unchecked; the hash must be 64 hex digits and the notes at most 2000 characters.
        if (!Version.TryParse(manifest.Version, out _)
            || manifest.Size is <= 0 or > MaximumUpdateSize
            || !Uri.TryCreate(manifest.Url, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.Host != "bririlia.ru"
            || !uri.IsDefaultPort
            || uri.UserInfo.Length != 0
            || uri.AbsolutePath != "/other/kasbuster/update-download.php"
            || !Regex.IsMatch(manifest.Sha256, "^[A-Fa-f0-9]{64}$")
            || string.IsNullOrWhiteSpace(manifest.Signature)
            || manifest.Notes.Length > 2000) {
            return false;
        }
        try {
            // Mono has no ECDsa, so BouncyCastle verifies. CreateKey rejects a key blob with trailing
            // bytes, and PLAIN-ECDSA takes the r||s signature form.
            if (PublicKeyFactory.CreateKey(publicKey) is not ECPublicKeyParameters key) return false;
            ISigner verifier = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            // Passing false puts the signer in verification mode.
            verifier.Init(false, key);
            // The signature covers the canonical payload, not the raw JSON, so key order and
            // whitespace in the response do not affect it.
            byte[] payload = SigningPayload(manifest);
            verifier.BlockUpdate(payload, 0, payload.Length);
            return verifier.VerifySignature(Convert.FromBase64String(manifest.Signature));
        } catch (Exception error) when (error is ArgumentException or IOException or SecurityUtilityException) {
            // BouncyCastle's ways of refusing a malformed key.
            return false;
        } catch (CryptographicException) {
            return false;
        } catch (FormatException) {
            // A Signature that is not valid Base64 ends up here.
            return false;
        }
    }

    internal static byte[] SigningPayload(ReleaseManifest manifest)
    {
        // Notes are Base64-encoded so line breaks inside them cannot be mistaken for field
        // separators; "Hi" becomes "SGk=".
        string notes = Convert.ToBase64String(Encoding.UTF8.GetBytes(manifest.Notes));
        // Six fields are joined by single newlines in a fixed order; the hash is upper-cased so
        // its case does not change the payload, while Version and Url are used as given and must
        // match the signed text exactly.
        string canonical = string.Join('\n',
            manifest.Version,
            manifest.Url,
            manifest.Sha256.ToUpperInvariant(),
            manifest.Size.ToString(CultureInfo.InvariantCulture),
            manifest.Mandatory ? "1" : "0",
            notes);
        return Encoding.UTF8.GetBytes(canonical);
    }

    internal static async Task DownloadAndRestartAsync(ReleaseManifest manifest, CancellationToken token)
    {
        // Revalidates so a manifest that never went through CheckAsync is still refused; through
        // DescribeUpdate this becomes a verification error.
        if (!Validate(manifest, Convert.FromBase64String(PublicKeyBase64))) {
            throw new InvalidDataException("Подпись обновления недействительна.");
        }
        string directory = Path.Combine(AppSettings.DirectoryPath, "updates");
        Directory.CreateDirectory(directory);
        // The version in the file name keeps downloads of different releases apart; the .download
        // suffix marks the not-yet-verified file.
        string target = Path.Combine(directory, $"KASBusterForPUBG-{manifest.Version}.exe");
        string temporary = target + ".download";
        using HttpClientHandler handler = new() { AllowAutoRedirect = false };
        using HttpClient client = new(handler) { Timeout = TimeSpan.FromMinutes(5) };
        using HttpResponseMessage response = await client.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, token);
        if (response.StatusCode != HttpStatusCode.OK) {
            // WithStatus keeps the code available to Describe, e.g. a 503 becomes KB-NET-HTTP-503.
            throw new HttpRequestException($"Сервер обновлений вернул HTTP {(int)response.StatusCode}.").WithStatus(response.StatusCode);
        }
        // Only a declared length is compared here; without the header, the copy loop enforces the
        // size.
        if (response.Content.Headers.ContentLength is { } expectedLength && expectedLength != manifest.Size) {
            throw new InvalidDataException("Размер обновления не совпадает с подписанным манифестом.");
        }
        try {
            using (Stream source = await response.Content.ReadAsStreamAsync(token))
            using (FileStream destination = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous)) {
                byte[] buffer = new byte[65536];
                long copied = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0) {
                    copied += read;
                    // Stops as soon as the count passes the signed size, so an oversized response
                    // is never written beyond it.
                    if (copied > manifest.Size || copied > MaximumUpdateSize) {
                        throw new InvalidDataException("Обновление превышает подписанный размер.");
                    }
                    await destination.WriteAsync(buffer.AsMemory(0, read), token);
                }
                // A body that ends early, e.g. 900 of 1,000 signed bytes, fails here.
                if (copied != manifest.Size) {
                    throw new InvalidDataException("Обновление загрузилось не полностью.");
                }
            }
            // Runs after the using block has closed the file, which was opened with FileShare.None
            // and must be reopened for hashing and then moved.
            await VerifyAndCommitAsync(temporary, target, manifest.Sha256, token);
        } finally {
            // After a successful move the temporary file no longer exists; on any failure the
            // partial or mismatched download is removed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        string currentExecutable = Application.ExecutablePath ?? throw new InvalidOperationException("Не удалось определить путь программы.");
        ProcessStartInfo startInfo = new(target) {
            UseShellExecute = false,
            WorkingDirectory = directory,
            ArgumentList = { "--apply-update", currentExecutable }
        };
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        // The handle is released without waiting; the current process has to exit within the 60
        // seconds ApplyAndRestart allows, or the child gives up with a timeout.
        Process.Start(startInfo)?.Dispose();
    }

    internal static async Task VerifyAndCommitAsync(string temporary, string destination, string expectedSha256, CancellationToken token)
    {
        string actual;
        using (FileStream downloaded = File.OpenRead(temporary)) {
            byte[] hash = await SHA256.HashDataAsync(downloaded, token);
            actual = Convert.ToHexString(hash);
        }
        // Convert.ToHexString gives upper-case hex, so ignoring case also accepts a lower-case
        // hash from the manifest.
        if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("Контрольная сумма обновления не совпала.");
        }
        // Overwrites an earlier download of the same version.
        File.Move(temporary, destination, true);
    }

    /// <summary>
    /// Runs inside the new executable: current is the new file and targetArgument the old program
    /// to replace. It returns 0 after launching the replaced program and 1 after any failure.
    /// </summary>
    internal static int ApplyAndRestart(string targetArgument, string processIdArgument)
    {
        try {
            string current = Application.ExecutablePath ?? throw new InvalidOperationException("Не найден файл обновления.");
            string target = Path.GetFullPath(targetArgument);
            // Refuses a missing or non-.exe target and refuses to overwrite itself, compared
            // case-insensitively after full-path normalisation.
            if (!File.Exists(target)
                || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || Path.GetFullPath(current).Equals(target, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("Недопустимый путь обновляемой программы.");
            }
            // An unparsable id skips the wait entirely.
            if (int.TryParse(processIdArgument, out int parentId)) {
                // GetProcessById throws ArgumentException when no such process is running, which
                // the empty catch treats as already exited.
                try {
                    using Process parent = Process.GetProcessById(parentId);
                    // Polled, because Mono's WaitForExit does not wait for a process it did not start.
                    if (!SpinWait.SpinUntil(() => parent.HasExited, 60_000)) throw new TimeoutException("Программа не завершилась за отведённое время.");
                } catch (ArgumentException) {
                }
            }
            // Copying to a side file and then renaming it means the target is replaced by a
            // complete file rather than written in place.
            string temporary = target + ".new";
            File.Copy(current, temporary, true);
            File.Move(temporary, target, true);
            ProcessStartInfo startInfo = new(target) {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(target)
            };
            // Started through the shell with its own folder as working directory and no arguments.
            Process.Start(startInfo)?.Dispose();
            return 0;
        } catch (Exception ex) {
            // The error text goes next to the running executable; any failure to write it is
            // ignored so that the exit code is still returned.
            try { File.WriteAllText(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath)!, "update-error.txt"), ex.Message); } catch { }
            return 1;
        }
    }

    /// <summary>
    /// Case-insensitive names let the manifest JSON use either camel-case or Pascal-case keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() {
        PropertyNameCaseInsensitive = true
    };
}
