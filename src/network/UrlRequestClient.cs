/*
 * Receives a CefSharp URL request's response. Without a data callback the body is collected and
 * handed to the completion callback; with one, each piece is streamed to it as it arrives and the
 * completion callback gets an empty body.
 */
using CefSharp;
using System;
using System.IO;

namespace dalroren.network
{
    public class UrlRequestClient : IUrlRequestClient
    {
        private readonly Action<IUrlRequest, byte[]> complete_;
        private readonly Action<IUrlRequest, Stream> data_;
        private readonly MemoryStream body_ = new MemoryStream();

        public UrlRequestClient(Action<IUrlRequest, byte[]> complete, Action<IUrlRequest, Stream> data)
        {
            complete_ = complete;
            data_ = data;
        }

        public void OnDownloadData(IUrlRequest request, Stream data)
        {
            if (data_ != null)
            {
                data_(request, data);
            }
            else
            {
                data.CopyTo(body_);
            }
        }

        public void OnRequestComplete(IUrlRequest request)
        {
            complete_?.Invoke(request, body_.ToArray());
        }
    }
}
