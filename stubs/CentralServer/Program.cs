// 中央 building-workbench 服务器的替身：只在本机回环地址上回答 GET /api/health 和一个简单的房源工作台页面。
using System;
using System.Net;
using System.Text;

namespace Jalnedex.CentralServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string prefix = "http://127.0.0.1:" + (args.Length > 0 ? args[0] : "5080") + "/";
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                Console.WriteLine("Central server stand-in: " + prefix);
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    string path = context.Request.HttpMethod == "GET" ? context.Request.Url.AbsolutePath : null;
                    string body = null;
                    if (path == "/api/health")
                    {
                        context.Response.ContentType = "application/json";
                        body = "{\"app\":\"building-workbench\",\"private_access\":true,\"status\":\"ok\"}";
                    }
                    else if (path == "/")
                    {
                        context.Response.ContentType = "text/html; charset=utf-8";
                        body = "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>房源工作台</title></head>\n<body><h1>房源工作台</h1><p>中央服务器替身的页面。</p></body></html>\n";
                    }
                    else context.Response.StatusCode = 404;
                    if (body != null)
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(body);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    context.Response.Close();
                }
            }
        }
    }
}
