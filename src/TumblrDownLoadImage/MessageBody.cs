/*
 * A plain holder for a result code, an error reason and a data value, all strings and null until
 * set. The accessors do no checks or conversions.
 */
namespace TumblrDownLoadImage
{
    public class MessageBody
    {
        private string _resultCode;
        private string _errorReason;
        private string _data;

        public string resultCode
        {
            get { return _resultCode; }
            set { _resultCode = value; }
        }

        public string errorReason
        {
            get { return _errorReason; }
            set { _errorReason = value; }
        }

        public string data
        {
            get { return _data; }
            set { _data = value; }
        }
    }
}
