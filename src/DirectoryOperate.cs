/*
 * Copies each source folder tree into its paired destination, reporting progress and failures
 * through the caller's callbacks. Every entry is split and its files listed before anything is
 * copied, so the overall total is known up front and a bad entry or unreadable source stops the
 * run before any copying. Pairs are then handled in order, folders first and then files. A file
 * that fails is reported and skipped, while any other error ends the run with the text gathered so
 * far.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DirectoryConnect
{
    // 進捗の通知（コピー元、コピー先、この組の処理済みファイル数、この組のファイル数、全体の処理済みファイル数、全体のファイル数）
    public delegate void ProgressCallback(string sourceDirectory, string destinationDirectory, long progress, long fileCount, long overallProgress, long overallFileCount);
    // メッセージの通知
    public delegate void MessageCallback(string message);

    // ディレクトリの一括コピー
    public class DirectoryOperate
    {
        // operateSetting の各要素は "コピー元|コピー先"（どちらもディレクトリ区切り文字で終わる）
        // 戻り値は 0 が成功、-1 が一部ファイルの失敗、-2 が中止
        public int BulkCopyDirectory(ref string result, List<string> operateSetting, ProgressCallback progress, MessageCallback message)
        {
            // Stays 0 unless a file copy fails; the abort path returns -2 directly instead.
            int _iResult = 0;
            long _lOverallProgress = 0;
            long _lOverallFileCount = 0;
            List<string[]> _lstPair = new List<string[]>();
            List<string[]> _lstFiles = new List<string[]>();
            StringBuilder _sbResult = new StringBuilder();

            try
            {
                // 先に全体のファイル数を数える
                foreach (string _strOperate in operateSetting)
                {
                    // An entry without a '|' makes index 1 fail, which lands in the outer catch
                    // and returns -2; parts after a second '|' are ignored.
                    string[] _strPair = _strOperate.Split(new char[] { '|' });
                    string[] _strFiles = System.IO.Directory.GetFiles(_strPair[0], "*", System.IO.SearchOption.AllDirectories);
                    _lstPair.Add(new string[] { _strPair[0], _strPair[1] });
                    _lstFiles.Add(_strFiles);
                    _lOverallFileCount += _strFiles.Length;
                }

                for (int _iPair = 0; _iPair < _lstPair.Count; _iPair++)
                {
                    string _strSource = _lstPair[_iPair][0];
                    string _strDest = _lstPair[_iPair][1];
                    long _lProgress = 0;
                    long _lCopied = 0;

                    // コピー先と空のものを含むサブフォルダーを作成する
                    System.IO.Directory.CreateDirectory(_strDest);
                    foreach (string _strDir in System.IO.Directory.GetDirectories(_strSource, "*", System.IO.SearchOption.AllDirectories))
                    {
                        // Relative path: with source /r/src/ and folder /r/src/sub/deep, Substring
                        // gives sub/deep, so /r/dest/sub/deep is made.
                        System.IO.Directory.CreateDirectory(_strDest + _strDir.Substring(_strSource.Length));
                    }
                    foreach (string _strFile in _lstFiles[_iPair])
                    {
                        try
                        {
                            // File.Copy without the overwrite flag throws when the target already
                            // exists, so such a file is counted as a failure.
                            System.IO.File.Copy(_strFile, _strDest + _strFile.Substring(_strSource.Length));
                            _lCopied++;
                        }
                        catch (Exception ex)
                        {
                            // コピーできないファイルがあっても処理は続ける
                            string _strFailure = _strFile + "（" + ex.Message + "）";
                            _iResult = -1;
                            message(Environment.NewLine + "コピーに失敗しました：" + _strFailure + Environment.NewLine);
                            _sbResult.AppendLine("コピー失敗：" + _strFailure);
                        }
                        _lProgress++;
                        _lOverallProgress++;
                        // Called after every file, copied or not, so the counts end at fileCount
                        // and overallFileCount even when copies fail.
                        progress(_strSource, _strDest, _lProgress, _lstFiles[_iPair].Length, _lOverallProgress, _lOverallFileCount);
                    }
                    _sbResult.AppendLine(_strSource + " → " + _strDest + "：" + _lCopied.ToString() + " / " + _lstFiles[_iPair].Length.ToString() + " ファイルをコピーしました。");
                }
            }
            catch (Exception ex)
            {
                _sbResult.AppendLine("処理を中止しました：" + ex.Message);
                result = _sbResult.ToString();
                return -2;
            }
            result = _sbResult.ToString();
            return _iResult;
        }
    }
}
