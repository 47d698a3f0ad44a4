// Stand-in for the API server: answers GetUserName/{key} and SetClientUpdated/{user} on the
// address PREFIX from a users file of "key user-name" lines, and prints "updated USER" for each
// user it records as updated. Started as: ApiServer PREFIX USERS_FILE
using Newtonsoft.Json;
using BravaDex.Common.BO.Objects;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace BravaDex.ApiServer
{
    class Program
    {
        static void Main(string[] args)
        {
            var users = File.ReadAllLines(args[1]).Select(l => l.Trim().Split(' ', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("listening on " + args[0]);

            while (true)
            {
                var context = listener.GetContext();
                var request = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring(new Uri(args[0]).AbsolutePath.Length)).Split('/');
                var parameter = request.Length == 2 ? request[1] : null;
                object reply;

                if (request[0] == "GetUserName" && parameter != null && users.ContainsKey(parameter))
                {
                    reply = new Result<string> { success = true, result = users[parameter] };
                }
                else if (request[0] == "SetClientUpdated" && parameter != null && users.ContainsValue(parameter))
                {
                    Console.WriteLine("updated " + parameter);
                    reply = new Result<object> { success = true };
                }
                else
                {
                    reply = new Result<object> { success = false, error = "Unknown command, key or user: " + string.Join("/", request) };
                }

                var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
