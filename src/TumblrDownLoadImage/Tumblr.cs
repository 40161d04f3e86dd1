/*
 * An object model for a Tumblr post listing. The root holds the blog title, the total and starting
 * post counts, and a list of posts. Each post carries an id, video player fields at three widths,
 * a photo URL at six sizes, a body, and a list of photos with the same six sizes. DownLoadFileInfo
 * pairs one URL with a file type, and its ToString gives a readable form for output.
 */
using System.Collections.Generic;

namespace TumblrDownLoadImage
{
    /// <summary>
    /// 根结点
    /// </summary>
    public class Tumblr
    {
        public tumblelog tumblelog = null;
        public int posts_total = 0;
        public int posts_start = 0;
        /// <summary>
        /// Starts empty, not null, so callers can add to it or loop over it without a null check.
        /// </summary>
        public List<post> posts = new List<post>();
    }

    public class tumblelog
    {
        public string title = null;
    }

    public class post
    {
        public string id = null;
        public string video_player = null;
        public string video_player_500 = null;
        public string video_player_250 = null;

        public string photo_url_1280 = null;
        public string photo_url_500 = null;
        public string photo_url_400 = null;
        public string photo_url_250 = null;
        public string photo_url_100 = null;
        public string photo_url_75 = null;

        public string regular_body = null;

        public List<photo> photos = new List<photo>();
    }

    public class photo
    {
        public string photo_url_1280 = null;
        public string photo_url_500 = null;
        public string photo_url_400 = null;
        public string photo_url_250 = null;
        public string photo_url_100 = null;
        public string photo_url_75 = null;
    }

    public class DownLoadFileInfo
    {
        public string url = string.Empty;
        public string fileType = string.Empty;

        /// <summary>
        /// Example: url "a.jpg" with fileType "jpg" gives a.jpg=&gt;[jpg].
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}=>[{1}]", this.url, this.fileType);
        }
    }
}
