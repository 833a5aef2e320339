/*
 * Reads file metadata and opens files for hashing. GetSnapshot gives zero length and
 * DateTimeOffset.MinValue for a missing file. OpenReadAsync opens a shared, sequential,
 * asynchronous read stream on a thread-pool task, so a cancelled caller can stop waiting without
 * blocking.
 */
namespace ArchiveWitness.Infrastructure.Files;

public sealed record HashFileSnapshot(bool Exists, long Length, DateTimeOffset LastWriteTimeUtc);

public sealed class FileSystemHashFileAccess : IHashFileAccess
{
	public HashFileSnapshot GetSnapshot(string path)
	{
		var fileInfo = new FileInfo(path);
		fileInfo.Refresh();
		return new HashFileSnapshot(fileInfo.Exists, fileInfo.Exists ? fileInfo.Length : 0, fileInfo.Exists ? fileInfo.LastWriteTimeUtc : DateTimeOffset.MinValue);
	}

	public async ValueTask<Stream> OpenReadAsync(string path, int bufferSizeBytes, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		var openTask = Task.Run((Func<Stream>)(() => new FileStream(path, new FileStreamOptions
		{
			Access = FileAccess.Read,
			Mode = FileMode.Open,
			Share = FileShare.Read | FileShare.Delete,
			Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
			BufferSize = bufferSizeBytes
		})));
		try
		{
			return await openTask.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		catch
		{
			// If the wait is cancelled or fails, the open can still finish later. This
			// continuation disposes any stream that opened anyway and reads the exception so it is
			// observed.
			openTask.ContinueWith(task =>
			{
				if (task.Status == TaskStatus.RanToCompletion)
				{
					task.Result.Dispose();
				}
				else
				{
					_ = task.Exception;
				}
			}, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
			throw;
		}
	}
}
