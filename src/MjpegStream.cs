/*
 * Reads an MJPEG response as it arrives and hands each complete JPEG frame to a callback as a
 * frozen BitmapImage. Frames are found by scanning raw bytes for the JPEG start marker FF D8 and
 * end marker FF D9 instead of parsing multipart headers. The loop ends on cancellation, end of
 * stream, a non-success status or any error, without throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace AgentNotifications
{
    public static class MjpegStream
    {
        public static async Task StartAsync(HttpClient client, string relativePath,
            Action<BitmapImage> onFrame, CancellationToken ct)
        {
            try
            {
                // ResponseHeadersRead returns once headers arrive, so the endless body is read as
                // a stream instead of being buffered.
                using (var response = await client.GetAsync(relativePath,
                    HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    if (!response.IsSuccessStatusCode) return;
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    {
                        var buffer = new byte[16384];
                        var frameData = new MemoryStream(32768);
                        bool inJpeg = false;
                        // Kept across reads so a marker split between two buffers is still found.
                        byte prevByte = 0;

                        while (!ct.IsCancellationRequested)
                        {
                            int read = await stream.ReadAsync(buffer, 0, buffer.Length, ct);
                            if (read == 0) break;

                            for (int i = 0; i < read; i++)
                            {
                                byte b = buffer[i];
                                // A start marker seen mid-frame is stored as data; only the first
                                // one after a finished frame resets the buffer.
                                if (!inJpeg && prevByte == 0xFF && b == 0xD8)
                                {
                                    inJpeg = true;
                                    frameData.SetLength(0);
                                    frameData.Position = 0;
                                    frameData.WriteByte(0xFF);
                                    frameData.WriteByte(0xD8);
                                }
                                else if (inJpeg)
                                {
                                    frameData.WriteByte(b);
                                    // The size floor means an FF D9 inside the first 200 bytes
                                    // does not close the frame; bytes keep accumulating until a
                                    // later end marker.
                                    if (prevByte == 0xFF && b == 0xD9 && frameData.Length > 200)
                                    {
                                        var jpg = frameData.ToArray();
                                        inJpeg = false;
                                        try
                                        {
                                            using (var ms = new MemoryStream(jpg))
                                            {
                                                var bmp = new BitmapImage();
                                                bmp.BeginInit();
                                                bmp.CacheOption = BitmapCacheOption.OnLoad;
                                                bmp.StreamSource = ms;
                                                bmp.EndInit();
                                                // Frozen so onFrame may hand the bitmap to another
                                                // thread; a frame that fails to decode is dropped
                                                // and scanning continues.
                                                bmp.Freeze();
                                                onFrame(bmp);
                                            }
                                        }
                                        catch { }
                                    }
                                }
                                prevByte = b;
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch { }
        }
    }
}
