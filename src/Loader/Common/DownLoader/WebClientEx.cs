/*
 * A WebClient whose every request gets a 60-second limit on the response and on each stream read
 * or write.
 */
using System;
using System.Net;

namespace Loader.Common.DownLoader
{
    public class WebClientEx : WebClient
    {
        //构建60秒的延时
        public const int i_TimeOut = 60 * 1000;

        protected override WebRequest GetWebRequest(Uri address)
        {
            // The cast assumes an HTTP or HTTPS address; other schemes make it throw.
            HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);
            request.Timeout = i_TimeOut;
            request.ReadWriteTimeout = i_TimeOut;
            return request;
        }

    }
}
