using System.ComponentModel;
using System.Net;

namespace PubgRegionLauncher.Tests;

public sealed class ErrorDetailsTests
{
    [Fact]
    public void DescribeGivesEachKindOfFailureItsCode()
    {
        var cases = new (Exception Error, string Code)[]
        {
            (new HttpRequestException("Service unavailable").WithStatus(HttpStatusCode.ServiceUnavailable), "KB-NET-HTTP-503"),
            (new TaskCanceledException(), "KB-NET-TIMEOUT"),
            (new HttpRequestException("No such host is known"), "KB-NET-CONNECTION"),
            (new UnauthorizedAccessException(), "KB-FILE-ACCESS"),
            (new IOException("disk full"), "KB-FILE-IO"),
            (new Win32Exception(2), "KB-STEAM-START"),
            (new InvalidOperationException("Закройте PUBG перед выбором региона."), "KB-GAME-RUNNING"),
            (new InvalidOperationException("Steam и установленный PUBG не найдены. Проверьте установку через Steam."), "KB-INSTALL-NOT-FOUND"),
            (new InvalidDataException("Обнаружен цикл перенаправлений официального лобби."), "KB-LOBBY-REDIRECT"),
            (new InvalidDataException("В установленной сборке не найден параметр запуска лобби -LobbyUrl."), "KB-COMPAT-LOBBYURL"),
            (new InvalidDataException("Формат страницы лобби изменился."), "KB-COMPAT-CHANGED"),
            (new InvalidOperationException("  \r\n "), "KB-UNEXPECTED"),
        };
        foreach (var (error, code) in cases)
            Assert.Equal(code, ErrorDetails.Describe(error).Code);
        var unexpected = ErrorDetails.Describe(new InvalidOperationException("  \r\n "));
        Assert.Equal("Код: KB-UNEXPECTED\nПричина: Windows не передала подробное описание.\nЧто сделать: " + unexpected.NextStep, unexpected.DisplayText);
        Assert.Equal("first line second line", ErrorDetails.Describe(new IOException("first line\r\n  second line  \n")).Cause);
        Assert.Equal("PUBG вернул HTTP 503 (ServiceUnavailable).", ErrorDetails.Describe(cases[0].Error).Cause);
    }

    [Fact]
    public void DescribeUpdateNamesVerificationAndAFileInUse()
    {
        Assert.Equal("KB-UPDATE-VERIFY", ErrorDetails.DescribeUpdate(new InvalidDataException("bad")).Code);
        Assert.Equal("KB-UPDATE-FILE-IN-USE", ErrorDetails.DescribeUpdate(new IOException("busy", unchecked((int)0x80070020))).Code);
        Assert.Equal("KB-FILE-IO", ErrorDetails.DescribeUpdate(new IOException("other", unchecked((int)0x80070005))).Code);
    }
}
