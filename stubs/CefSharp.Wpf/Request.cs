// Stand-in for CefSharp's IRequest, Request, PostData and PostDataElement: plain holders of what
// a URL request sends (address, method, headers, body bytes).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace CefSharp
{
    public interface IPostDataElement
    {
        byte[] Bytes { get; set; }
    }

    public class PostDataElement : IPostDataElement
    {
        public byte[] Bytes { get; set; }

        public static IPostDataElement Create()
        {
            return new PostDataElement();
        }
    }

    public class PostData
    {
        internal List<IPostDataElement> Elements { get; } = new List<IPostDataElement>();

        public void AddElement(IPostDataElement element)
        {
            Elements.Add(element);
        }
    }

    public interface IRequest : IDisposable
    {
        string Url { get; set; }

        string Method { get; set; }

        PostData PostData { get; }

        void SetHeaderByName(string name, string value, bool overwrite);

        void InitializePostData();
    }

    public class Request : IRequest
    {
        internal NameValueCollection Headers { get; } = new NameValueCollection();

        public string Url { get; set; }

        public string Method { get; set; } = "GET";

        public PostData PostData { get; private set; }

        public static IRequest Create()
        {
            return new Request();
        }

        public void SetHeaderByName(string name, string value, bool overwrite)
        {
            if (overwrite)
            {
                Headers.Set(name, value);
            }
            else
            {
                Headers.Add(name, value);
            }
        }

        public void InitializePostData()
        {
            PostData = new PostData();
        }

        /// <summary>
        /// Dispose does nothing in this stub, whereas CefSharp's Request releases the native CEF
        /// request it wraps.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
