/*
 * Writes lines to a log file, opening and closing it on every call so nothing is held open between
 * writes. The constructor's append flag governs only the first write, which may replace an
 * existing file.
 */
using System.Text;

namespace FileConnect
{
    // ログファイルへの書き込み（ファイルは書き込みのたびに開いて閉じる）
    class Log
    {
        private string _strFileName;
        private bool _bAppend;
        private Encoding _encoding;

        public Log(string fileName, bool append, Encoding encoding)
        {
            _strFileName = fileName;
            _bAppend = append;
            _encoding = encoding;
        }

        public void WriteLine(string line)
        {
            using (System.IO.StreamWriter _writer = new System.IO.StreamWriter(_strFileName, _bAppend, _encoding))
            {
                _writer.WriteLine(line);
            }
            // 2行目からは常に追記する
            _bAppend = true;
        }
    }
}
