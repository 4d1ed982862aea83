// Stand-in for the maker's library cssys (not served by any registry): STask.
namespace cssys;

/// <summary>
/// キャンセル可能なバックグラウンド処理
/// </summary>
public class STask
{
    private readonly CancellationTokenSource _cancel = new();

    /// <summary>
    /// 処理をバックグラウンドで開始し、処理に渡すものと同じSTaskを返す
    /// </summary>
    public static STask TaskStart(Action<STask> action)
    {
        var task = new STask();
        Task.Factory.StartNew(() => action(task), TaskCreationOptions.LongRunning);
        return task;
    }

    public void Cancel() => _cancel.Cancel();

    /// <summary>
    /// キャンセルされていたらOperationCanceledExceptionを投げる
    /// </summary>
    public void Polling() => _cancel.Token.ThrowIfCancellationRequested();

    public static void Sleep(int millis) => Thread.Sleep(millis);
}
