/*
 * Turns exceptions into AppFailure records holding a short code, a title, a cause and a next step,
 * all worded in Russian for the user. DescribeUpdate handles the update-specific cases and passes
 * everything else to Describe. Describe tests exception types first and then falls back to phrases
 * inside the cleaned message, so the order of its checks decides which code wins. The extension
 * block stores an HTTP status in an exception's Data so it can be read back as StatusCode.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Security.Cryptography;

namespace PubgRegionLauncher;

internal sealed record AppFailure(string Code, string Title, string Cause, string NextStep)
{
    /// <summary>
    /// Puts code, cause and next step on three lines; Title is not part of this text and is read
    /// separately.
    /// </summary>
    internal string DisplayText => $"Код: {Code}\nПричина: {Cause}\nЧто сделать: {NextStep}";
}

internal static class ErrorDetails
{
    internal static AppFailure DescribeUpdate(Exception error)
    {
        // Signature and hash failures from the updater are caught here, before Describe would map
        // an InvalidDataException to a compatibility code.
        if (error is InvalidDataException or CryptographicException) {
            return new("KB-UPDATE-VERIFY", "Проверка обновления не пройдена", Clean(error.Message), "Не запускайте скачанный файл. Повторите позже или скачайте свежий EXE с bririlia.ru.");
        }
        // The low 16 bits of HResult carry the Windows error code; 32 and 33 are the sharing and
        // lock violations raised while another process holds the file.
        if (error is IOException io && (io.HResult & 0xffff) is 32 or 33) {
            return new("KB-UPDATE-FILE-IN-USE", "Не удалось заменить файл программы", "Файл обновления занят другим процессом Windows.", "Закройте все окна KAS Buster и запустите свежий EXE с bririlia.ru.");
        }
        return Describe(error);
    }

    internal static AppFailure Describe(Exception error)
    {
        // Matches only when a status is present, e.g. 404 gives KB-NET-HTTP-404; an
        // HttpRequestException without a status falls through to the connection case below.
        if (error is HttpRequestException { StatusCode: { } status }) {
            return new($"KB-NET-HTTP-{(int)status}", "Официальный сервер ответил ошибкой", $"PUBG вернул HTTP {(int)status} ({status}).", "Повторите попытку позже. Если ошибка сохраняется, выберите «Автоматически» и проверьте доступ к prod-live-front.playbattlegrounds.com.");
        }
        // Any cancellation, including HttpClient exceeding its Timeout, which it reports as
        // TaskCanceledException, is shown as a timeout.
        if (error is TaskCanceledException or TimeoutException) {
            return new("KB-NET-TIMEOUT", "Истекло время ожидания", "Официальный сервер PUBG не ответил за отведённое время.", "Проверьте интернет, DNS, прокси и сетевой фильтр, затем повторите проверку.");
        }
        if (error is HttpRequestException) {
            return new("KB-NET-CONNECTION", "Нет соединения с PUBG", Clean(error.Message), "Проверьте интернет, DNS, прокси, антивирус и доступ к официальному домену PUBG.");
        }
        if (error is UnauthorizedAccessException) {
            return new("KB-FILE-ACCESS", "Недостаточно прав", "Windows запретила доступ к нужному файлу или каталогу.", "Переместите приложение в обычную пользовательскую папку и повторите действие.");
        }
        if (error is IOException) {
            return new("KB-FILE-IO", "Ошибка файла", Clean(error.Message), "Проверьте свободное место, целостность файлов и права записи.");
        }
        if (error is Win32Exception) {
            return new("KB-STEAM-START", "Не удалось запустить Steam", Clean(error.Message), "Запустите Steam вручную, войдите в аккаунт и повторите попытку.");
        }
        // From here on the code is chosen by phrases in the message text, so messages thrown
        // elsewhere must keep these phrases for the specific codes to appear.
        string message = Clean(error.Message);
        if (message.Contains("уже запущен", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Закройте PUBG", StringComparison.OrdinalIgnoreCase)) {
            return new("KB-GAME-RUNNING", "PUBG уже запущен", message, "Закройте PUBG полностью и повторите выбор региона.");
        }
        // Both checks must match: a message naming Steam without the "not found" stem falls
        // through to the later cases.
        if (message.Contains("Steam", StringComparison.OrdinalIgnoreCase)
            && message.Contains("не найд", StringComparison.OrdinalIgnoreCase)) {
            return new("KB-INSTALL-NOT-FOUND", "Steam или PUBG не найдены", message, "Убедитесь, что PUBG установлен в библиотеке Steam, затем проверьте целостность файлов игры.");
        }
        if (message.Contains("перенаправ", StringComparison.OrdinalIgnoreCase)) {
            return new("KB-LOBBY-REDIRECT", "Ошибка перенаправления лобби", message, "Повторите позже. Программа не переходит на посторонние домены или небезопасный HTTP.");
        }
        // These type checks come after the phrase checks, so an InvalidDataException that mentions
        // redirection is still reported as a redirect error.
        if (error is InvalidDataException && message.Contains("-LobbyUrl", StringComparison.OrdinalIgnoreCase)) {
            return new("KB-COMPAT-LOBBYURL", "Сборка PUBG несовместима", message, "Обновите PUBG и KAS Buster. До исправления используйте режим «Автоматически».");
        }
        if (error is InvalidDataException) {
            return new("KB-COMPAT-CHANGED", "Интерфейс PUBG изменился", message, "Обновите KAS Buster. До выпуска исправления используйте режим «Автоматически».");
        }
        return new("KB-UNEXPECTED", "Непредвиденная ошибка", message, "Повторите действие. Если ошибка повторяется, сообщите автору код и текст из этого блока.");
    }

    /// <summary>
    /// Collapses a multi-line message onto one line, e.g. "First line", CR LF, "  second  " becomes
    /// "First line second"; an empty or all-whitespace message is replaced by a fixed fallback
    /// text.
    /// </summary>
    private static string Clean(string message)
    {
        string normalized = string.Join(' ', message.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()).Where(part => part.Length > 0));
        return string.IsNullOrWhiteSpace(normalized) ? "Windows не передала подробное описание." : normalized;
    }
}

/// <summary>
/// .NET Framework's HttpRequestException has no StatusCode, so the status travels in its Data.
/// </summary>
internal static class HttpRequestExceptionStatus
{
    extension(HttpRequestException error)
    {
        // Yields null when no status was stored or the Data entry holds a value of another type.
        internal System.Net.HttpStatusCode? StatusCode => error.Data["StatusCode"] as System.Net.HttpStatusCode?;

        internal HttpRequestException WithStatus(System.Net.HttpStatusCode status)
        {
            // Returns the same instance so the status can be attached inside a throw expression.
            error.Data["StatusCode"] = status;
            return error;
        }
    }
}
