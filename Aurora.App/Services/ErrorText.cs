/*
 * Turns an exception into a user-facing message by matching its text and type. It checks for
 * timeout wording first, then "404", then permission and network exception types, and otherwise
 * returns the raw message.
 */
namespace Aurora.App.Services;

public static class ErrorText
{
    public static string Describe(Exception ex)
    {
        var message = ex.Message;
        // For an aggregate only the first inner message is examined, while the type checks below
        // still test the outer exception.
        if (ex is AggregateException aggregate && aggregate.InnerExceptions.Count > 0)
        {
            message = aggregate.InnerExceptions[0].Message;
        }
        if (message.Contains("Timeout", StringComparison.OrdinalIgnoreCase) || message.Contains("timed out", StringComparison.OrdinalIgnoreCase))
        {
            return "网络连接超时。请检查网络，或在设置中切换下载源后重试。";
        }
        if (message.Contains("404"))
        {
            return "服务器返回 404，所需文件可能已下架或版本信息有误。";
        }
        if (ex is UnauthorizedAccessException)
        {
            return "没有写入权限。请把启动器放到有权限的目录，或以管理员身份运行。";
        }
        if (ex is System.Net.Http.HttpRequestException || ex is System.Net.Sockets.SocketException)
        {
            return "网络请求失败：" + message + "\n可尝试在设置中把下载源切换为「BMCLAPI 镜像」。";
        }
        return message;
    }
}
