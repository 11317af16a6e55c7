/*
 * Downloads one model file into a ".part" file next to the destination and moves it into place
 * once ModelManifest.VerifyFile accepts it, resuming from the partial file's length with HTTP
 * Range requests. Fetch runs the retry loop: transient failures are retried after a short delay,
 * and a resumed file that fails verification is deleted and fetched again from zero, with both
 * paths sharing one attempt counter. Transfer performs one streamed GET, checks its status, range
 * and length against the manifest size, checks free disk space and reports progress. A per-read
 * idle timer linked to the caller's token turns stalls into TimeoutException, which counts as
 * transient.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace PishuVsluh.Services;

static class ModelDownload
{
    /// <summary>
    /// No overall timeout is set; stalls are instead caught by the idle limit that Transfer resets
    /// before each read.
    /// </summary>
    static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };
    static readonly TimeSpan IdleLimit = TimeSpan.FromSeconds(45);

    internal static async Task Fetch(ModelManifest.ManifestFile file, string destination,
                                     Action<long> progress, CancellationToken token,
                                     HttpClient? client = null,
                                     TimeSpan? idleLimit = null)
    {
        var part = destination + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        int attempt = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // The resume point is whatever the partial file already holds, so each pass picks up
            // the bytes written by the previous one.
            var offset = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (offset == file.Size && ModelManifest.VerifyFile(part, file, token))
                break;
            // A complete but unverified file, or one longer than expected, cannot be resumed, so
            // it is discarded.
            if (offset >= file.Size) { File.Delete(part); offset = 0; }
            try
            {
                await Transfer(client ?? Client, file, part, offset, progress, idleLimit ?? IdleLimit, token)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (IsTransient(ex) && attempt < 2)
            {
                // The first retry waits 1 s and the second waits 2 s. The continue re-reads the
                // partial length, so progress made before the failure is kept.
                await Task.Delay(TimeSpan.FromSeconds(attempt + 1), token).ConfigureAwait(false);
                attempt++;
                continue;
            }
            if (ModelManifest.VerifyFile(part, file, token))
                break;

            File.Delete(part);
            // If the download started from zero, the server's own bytes failed verification, so it
            // throws. A resumed file may hold bad earlier bytes, so it gets a fresh start while
            // attempts remain.
            if (offset <= 0 || attempt >= 2)
                throw new InvalidDataException("Файл модели не прошёл проверку целостности. Повторите загрузку.");
            attempt++;
        }

        token.ThrowIfCancellationRequested();
        // overwrite replaces any existing destination file.
        File.Move(part, destination, overwrite: true);
        progress(file.Size);
    }

    /// <summary>
    /// A null StatusCode means no HTTP response arrived. 408, 429 and 5xx are retried, and other
    /// statuses such as 404 propagate at once.
    /// </summary>
    static bool IsTransient(Exception ex)
        => ex is TimeoutException or HttpIOException or EndOfStreamException
           || ex is HttpRequestException { StatusCode: null or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests }
                 or HttpRequestException { StatusCode: >= HttpStatusCode.InternalServerError };

    static async Task Transfer(HttpClient client, ModelManifest.ManifestFile file, string part,
        long offset, Action<long> progress, TimeSpan idleLimit, CancellationToken token)
    {
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            while (true)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, file.Url);
                if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
                // Each CancelAfter restarts the idle countdown rather than adding to it.
                idle.CancelAfter(idleLimit);
                using var response = await client.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, idle.Token).ConfigureAwait(false);
                // The server refuses the resume range (416), so the loop asks for the whole file.
                if (offset > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    offset = 0;
                    continue;
                }
                response.EnsureSuccessStatusCode();
                // A 200 response means the Range header was ignored, so the file is rewritten from
                // the start.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    offset = 0;
                }
                else
                {
                    var range = response.Content.Headers.ContentRange;
                    // For a resume, the 206 response must describe exactly the missing tail. For
                    // example, with Size 1000 and offset 400, it must read bytes 400-999/1000.
                    if (response.StatusCode != HttpStatusCode.PartialContent
                        || range?.Unit != "bytes" || range.From != offset
                        || range.To != file.Size - 1 || range.Length != file.Size)
                        throw new InvalidDataException("Сервер вернул неверный диапазон файла модели.");
                }
                var length = response.Content.Headers.ContentLength;
                if (length is not null && length.Value != file.Size - offset)
                    throw new InvalidDataException("Размер файла на сервере отличается от ожидаемого.");
                using var input = await response.Content.ReadAsStreamAsync(idle.Token).ConfigureAwait(false);
                var existing = File.Exists(part) ? new FileInfo(part).Length : 0L;
                var drive = new DriveInfo(Path.GetPathRoot(part)!);
                // Bytes already on disk are credited. For example, with Size 5e9, existing 2e9 and
                // free space 2.5e9, needed is 5e8 and the message asks for 500 MB.
                var needed = file.Size - existing - drive.AvailableFreeSpace;
                if (needed > 0)
                    throw new IOException($"Для этого файла нужно освободить ещё {Math.Ceiling(needed / 1e6)} МБ.");
                token.ThrowIfCancellationRequested();
                using var output = new FileStream(part, offset == 0 ? FileMode.Create : FileMode.Append,
                    FileAccess.Write, FileShare.Read);
                // Append mode must land exactly at offset. Otherwise the file changed after the
                // length was read.
                if (output.Length != offset)
                    throw new IOException("Частичный файл модели изменился. Повторите загрузку.");
                var buffer = new byte[128 * 1024];
                var received = offset;
                progress(received);
                var clock = Stopwatch.StartNew();
                while (true)
                {
                    idle.CancelAfter(idleLimit);
                    var read = await input.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
                    if (read == 0) break;
                    // Rejects bytes beyond the manifest size before they are written.
                    if (read > file.Size - received)
                        throw new InvalidDataException("Файл модели превышает ожидаемый размер.");
                    output.Write(buffer, 0, read);
                    received += read;
                    // Progress is reported at most about every 150 ms.
                    if (clock.ElapsedMilliseconds >= 150)
                    {
                        progress(received);
                        clock.Restart();
                    }
                }
                // A short stream is an EndOfStreamException, which Fetch treats as transient and
                // resumes.
                if (received != file.Size)
                    throw new EndOfStreamException("Соединение прервалось. Загрузку можно продолжить.");
                return;
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested && idle.IsCancellationRequested)
        {
            // Only expiry of the idle timer becomes a timeout. Cancellation by the caller
            // propagates unchanged.
            throw new TimeoutException("Сервер модели долго не отвечает. Загрузку можно продолжить.");
        }
    }
}
