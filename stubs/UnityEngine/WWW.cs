// A stand-in for the Unity engine: a real HTTP GET, started at construction; a coroutine that yields it waits
// until it is done.
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, IDisposable
    {
        static readonly HttpClient client = new HttpClient();

        CancellationTokenSource cancel = new CancellationTokenSource();
        volatile bool done;
        byte[] data = new byte[0];
        string failure;

        public WWW(string url)
        {
            Task.Run(() => Get(url));
        }

        public bool isDone { get { return done; } }
        // null on success
        public string error { get { return done ? failure : null; } }
        public byte[] bytes { get { return done ? data : new byte[0]; } }
        /// <summary>
        /// Here the body is always decoded as UTF-8, whatever charset the response names, whereas
        /// Unity's WWW decodes text with the charset given in the response's Content-Type header
        /// and only falls back to UTF-8 without one.
        /// </summary>
        public string text { get { return Encoding.UTF8.GetString(bytes); } }
        public override bool keepWaiting { get { return !done; } }

        async Task Get(string url)
        {
            try
            {
                using (var response = await client.GetAsync(url, cancel.Token))
                {
                    data = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                    if (!response.IsSuccessStatusCode)
                        failure = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                failure = e.Message;
            }
            done = true;
        }

        public void Dispose()
        {
            if (!done)
                cancel.Cancel();
        }
    }
}
