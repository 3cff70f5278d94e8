/*
 * Downloads images by file name, decodes them on background tasks, and turns them into textures
 * later on the thread that calls ProcessQueue. GetTexture returns null until an image is ready,
 * and it starts one download per name. The worker decodes to RGBA, optionally whitens near-black
 * pixels, premultiplies alpha and queues the pixels. ProcessQueue drains that queue a few entries
 * per call into the texture dictionary, storing failures as null so a name is not requested again.
 * Shutdown cancels downloads and disposes all textures, and the lock and disposed flag stop
 * workers from queueing after it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StbImageSharp;

namespace App.Region
{
    // スキル名画像を非同期取得してテクスチャ化するキャッシュ
    public sealed class TextureLoader
    {
        // HttpClient はスレッドセーフ + 使い回しが推奨形態なので static で共有する
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
        private const string DefaultBaseUrl = "https://skills.example/client/skill/";
        private readonly string baseUrl;
        // 黒背景付きPNG対策: dark=true ならRGB≦50の黒ピクセルを白に差し替える
        private readonly bool whitenDark;
        private readonly GraphicsDevice device;
        private bool disposed;
        private readonly Dictionary<string, Texture2D> textures = new();
        private readonly HashSet<string> pending = new();
        // 取得スレッドからデコード済みピクセルだけ渡し、GPU への転送とテクスチャ作成は次の ProcessQueue（メインスレッド）で行う
        private readonly ConcurrentQueue<(string Key, byte[] Pixels, int W, int H)> ready = new();
        private readonly object sync = new object();
        private readonly CancellationTokenSource cts = new CancellationTokenSource();

        public TextureLoader(GraphicsDevice device, string baseUrl = null, bool dark = true)
        {
            this.device = device;
            this.baseUrl = global::Canvas.MainGame.SiteUrl(baseUrl ?? "https://skills.example/client/skill/");
            whitenDark = dark;
        }

        public Texture2D GetTexture(string fileName)
        {
            // Checking disposed first means the token source is never read after Shutdown has
            // disposed it.
            if (disposed || string.IsNullOrEmpty(fileName))
            {
                return null;
            }
            // Failed names are stored with a null value, so this lookup succeeds and null is
            // returned without a new request.
            if (textures.TryGetValue(fileName, out Texture2D texture))
            {
                return texture;
            }
            // pending stops a second download while one for the same name is in flight;
            // ProcessQueue removes the name once its result arrives.
            if (pending.Add(fileName))
            {
                CancellationToken token = cts.Token;
                _ = Task.Run(() => LoadAsync(fileName, token));
            }
            return null;
        }

        // GPUリソース(テクスチャ)を一つも持たないバックグラウンドスレッドで動くので並列に取得できる
        private async Task LoadAsync(string fileName, CancellationToken token)
        {
            try
            {
                // 拡張子の無いファイル名には ".png" を補う
                string text = baseUrl + fileName + (HasImageExtension(fileName) ? "" : ".png");
                byte[] array = await Http.GetByteArrayAsync(text, token).ConfigureAwait(continueOnCapturedContext: false);
                token.ThrowIfCancellationRequested();
                ImageResult fromMemory = ImageResult.FromMemory(array, ColorComponents.RedGreenBlueAlpha);
                byte[] array2 = fromMemory.Data;
                for (int i = 0; i < array2.Length; i += 4)
                {
                    byte alpha = array2[i + 3];
                    // Fully transparent pixels get zero colour, matching what premultiplication
                    // would produce.
                    if (alpha == 0)
                    {
                        array2[i] = (array2[i + 1] = (array2[i + 2] = 0));
                        continue;
                    }
                    // Whitening runs before premultiplication, so a dark, half-transparent pixel
                    // ends up as white scaled by its alpha.
                    if (whitenDark && array2[i] <= 50 && array2[i + 1] <= 50 && array2[i + 2] <= 50)
                    {
                        array2[i] = (array2[i + 1] = (array2[i + 2] = byte.MaxValue));
                    }
                    if (alpha != byte.MaxValue)
                    {
                        // Premultiplies colour by alpha: (200, 100, 50) at alpha 128 becomes (100,
                        // 50, 25) after integer division.
                        array2[i] = (byte)(array2[i] * alpha / 255);
                        array2[i + 1] = (byte)(array2[i + 1] * alpha / 255);
                        array2[i + 2] = (byte)(array2[i + 2] * alpha / 255);
                    }
                }
                // This lock pairs with the one in Shutdown, so once disposed is set no result can
                // enter the cleared queue.
                lock (sync)
                {
                    if (!disposed)
                    {
                        ready.Enqueue((fileName, array2, fromMemory.Width, fromMemory.Height));
                    }
                }
            }
            catch
            {
                // 取得・デコード失敗はnullとしてキャッシュする
                lock (sync)
                {
                    if (!disposed)
                    {
                        // An empty result with width and height 0 marks the failure; a
                        // cancellation after Shutdown also lands here but enqueues nothing.
                        ready.Enqueue((fileName, Array.Empty<byte>(), 0, 0));
                    }
                }
            }
        }

        private static bool HasImageExtension(string fileName)
        {
            foreach (string extension in new[] { ".png", ".jpg", ".jpeg", ".webp", ".bmp" })
            {
                if (fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public void ProcessQueue()
        {
            if (disposed) return;
            // テクスチャ作成は1フレームあたり2枚までに抑える。失敗分は作成せずに null としてキャッシュする
            int created = 0;
            // At most two queue entries are handled per call, failures included, so the rest wait
            // for later calls.
            while (created < 2 && ready.TryDequeue(out var result))
            {
                pending.Remove(result.Key);
                if (result.W == 0 || result.H == 0)
                {
                    textures[result.Key] = null;
                }
                else
                {
                    Texture2D texture2D = null;
                    try
                    {
                        texture2D = new Texture2D(device, result.W, result.H);
                        texture2D.SetData(result.Pixels);
                        textures[result.Key] = texture2D;
                        // Clearing the local hands ownership to the dictionary, so the finally
                        // block disposes a texture only when SetData threw after the texture was
                        // created.
                        texture2D = null;
                    }
                    catch
                    {
                        textures[result.Key] = null;
                    }
                    finally
                    {
                        texture2D?.Dispose();
                    }
                }
                created++;
            }
        }

        // 取得中の処理を取り消し、キャッシュ済みテクスチャを解放する
        public void Shutdown()
        {
            lock (sync)
            {
                if (disposed) return;
                // disposed is set under the lock before the queue is cleared, which is the order
                // the worker's locked check relies on.
                disposed = true;
                ready.Clear();
            }
            cts.Cancel();
            cts.Dispose();
            // pending and textures are changed without the lock; in this class the background task
            // touches only the queue and the disposed flag.
            pending.Clear();
            foreach (Texture2D value in textures.Values)
            {
                value?.Dispose();
            }
            textures.Clear();
        }
    }
}
