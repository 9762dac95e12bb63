// Stand-in for the game's ad server (a service that is not rebuilt here): a small HttpListener
// program on a loopback port. POST /config answers with data/config.json, its "{host}" tokens
// replaced by this server's own address; GET serves the files of the data folder; any other POST
// answers {}. Each POST's path and body are printed and kept.
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace RenterixServer
{
    public class Server : IDisposable
    {
        readonly HttpListener m_listener = new HttpListener();
        readonly string m_dataFolder;

        // "path body" of each POST received, in order.
        public readonly ConcurrentQueue<string> Posts = new ConcurrentQueue<string>();

        public string Address { get; }

        public Server(int port, string dataFolder = null)
        {
            Address = "http://127.0.0.1:" + port;
            m_dataFolder = dataFolder ?? Path.Combine(AppContext.BaseDirectory, "data");
            m_listener.Prefixes.Add(Address + "/");
            m_listener.Start();
            Task.Run(Listen);
        }

        async Task Listen()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                await Answer(context);
            }
        }

        async Task Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            byte[] answer = Encoding.UTF8.GetBytes("{}");
            if (context.Request.HttpMethod == "POST")
            {
                string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                Console.WriteLine("POST " + path + " " + body);
                Posts.Enqueue(path + " " + body);
                if (path == "/config")
                {
                    answer = Encoding.UTF8.GetBytes(File.ReadAllText(Path.Combine(m_dataFolder, "config.json")).Replace("{host}", Address));
                }
            }
            else
            {
                string file = Path.Combine(m_dataFolder, Path.GetFileName(path));
                if (File.Exists(file))
                {
                    answer = File.ReadAllBytes(file);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
            }
            context.Response.OutputStream.Write(answer);
            context.Response.Close();
        }

        public void Dispose()
        {
            m_listener.Close();
        }

        // RenterixServer PORT [DATA_FOLDER]: serves until the process is stopped.
        static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]), args.Length > 1 ? args[1] : null);
            Console.WriteLine("Stand-in ad server listening on " + server.Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
