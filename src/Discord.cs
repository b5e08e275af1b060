using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace TorraRel
{
    // Webhook calls run on a worker thread so the game never waits; their callbacks run on the
    // main thread from Pump.
    internal sealed class Discord
    {
        private const int MaxQueued = 20;
        private static readonly HttpClient s_http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private sealed class Job
        {
            internal string Method, Url, Payload;
            internal Action<bool, int, string> Callback;
        }

        private readonly object _lock = new object();
        private readonly Queue<Job> _queue = new Queue<Job>();
        private readonly Queue<Action> _done = new Queue<Action>();
        // A worker that is no longer this field's thread ends.
        private Thread _worker;

        // False when the queue is full; the worker starts with the first call.
        internal bool Enqueue(string method, string url, string payload, Action<bool, int, string> callback)
        {
            lock (_lock)
            {
                if (_queue.Count >= MaxQueued) return false;
                _queue.Enqueue(new Job { Method = method, Url = url, Payload = payload, Callback = callback });
                if (_worker == null)
                {
                    _worker = new Thread(Work) { IsBackground = true, Name = "TorraRel Discord" };
                    _worker.Start();
                }
                Monitor.PulseAll(_lock);
            }
            return true;
        }

        // Runs the callbacks of the finished calls.
        internal void Pump()
        {
            while (true)
            {
                Action a;
                lock (_lock)
                {
                    if (_done.Count == 0) return;
                    a = _done.Dequeue();
                }
                a();
            }
        }

        // Ends the worker once the calls already queued are sent (waiting a few seconds at most).
        internal void Stop()
        {
            Thread t;
            lock (_lock)
            {
                t = _worker;
                _worker = null;
                Monitor.PulseAll(_lock);
            }
            if (t != null) t.Join(TimeSpan.FromSeconds(5));
        }

        private void Work()
        {
            while (true)
            {
                Job job;
                lock (_lock)
                {
                    while (_queue.Count == 0 && _worker == Thread.CurrentThread) Monitor.Wait(_lock);
                    if (_queue.Count == 0) return;
                    job = _queue.Dequeue();
                }
                bool ok = false;
                int status = 0;
                string body = "";
                try
                {
                    using (HttpRequestMessage req = new HttpRequestMessage(new HttpMethod(job.Method), job.Url))
                    {
                        if (job.Payload != null) req.Content = new StringContent(job.Payload, Encoding.UTF8, "application/json");
                        using (HttpResponseMessage resp = s_http.Send(req))
                        {
                            status = (int)resp.StatusCode;
                            ok = status >= 200 && status < 300;
                            body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        }
                    }
                }
                catch (Exception e)
                {
                    body = e.Message;
                }
                if (job.Callback == null) continue;
                lock (_lock) _done.Enqueue(() => job.Callback(ok, status, body));
            }
        }
    }
}
