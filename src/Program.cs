/*
 * Reads pipe-delimited settings from dirBackUp.dat in the working directory, checks that the
 * configured folders exist, then copies each target directory into a new timestamped folder under
 * the backup destination. Settings lines are key|value entries: logfolder, logchecked,
 * destination, and any key starting with "target", which carries a source directory and a
 * destination subfolder name. Each target becomes one "source|destination" string passed to
 * DirectoryOperate.BulkCopyDirectory, which reports back through ProgressDisp and MessageDisp and
 * returns a status code. The outcome text goes to both the console and a log file, and each path
 * out of Main ends with Console.ReadKey so the window stays open.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace dirBackUp
{
    class Program
    {
        /// <summary>
        /// Validation, path normalisation and the copy all run inside one try block, so any
        /// exception from reading settings, touching folders or copying reaches the single catch
        /// below.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                string _strReadLine = "";
                string _strLogDestPath = "";
                bool _bLogChecked = false;
                string _strLogFileFullName = "";
                List<Setting.BackUp> _lstBackUpSetting = new List<Setting.BackUp>();
                string _strBackUpLocationPath = "";
                string _strBackUpLocationFullPath = "";
                FileConnect.Log _backUpLog;
                string _strResult = "";
                int _iResult = 0;
                DirectoryConnect.DirectoryOperate _directoryOperate = new DirectoryConnect.DirectoryOperate();
                List<string> _LstOperateSetting = new List<string>();

                // One timestamp names both the dated backup folder and the log file, so the two
                // always match; at one-second resolution, two runs in the same second produce the
                // same folder name and the second run stops at the existence check further down.
                DateTime _datStart = DateTime.Now;
                string _strDateTimeStamp = _datStart.ToString("yyyyMMdd-HHmmss");

                // 設定情報の取得
                if (System.IO.File.Exists("dirBackUp.dat"))
                {
                    using (System.IO.StreamReader _file = new System.IO.StreamReader(@"dirBackUp.dat", Encoding.UTF8))
                    {
                        while ((_strReadLine = _file.ReadLine()) != null)
                        {
                            // Keys are matched exactly and case-sensitively; unknown keys are
                            // ignored, and for logfolder, logchecked and destination a later line
                            // overwrites an earlier one.
                            string[] _strSetting = _strReadLine.Split(new char[] { '|' });
                            if (_strSetting[0] == "logfolder")
                            {
                                _strLogDestPath = _strSetting[1];
                            }
                            else if (_strSetting[0] == "logchecked")
                            {
                                // Only the exact text "1" turns this on; "0", "true" or anything
                                // else leaves it false.
                                if (_strSetting[1] == "1")
                                {
                                    _bLogChecked = true;
                                }
                                else
                                {
                                    _bLogChecked = false;
                                }
                            }
                            else if (_strSetting[0] == "destination")
                            {
                                _strBackUpLocationPath = _strSetting[1];
                            }
                            else if (_strSetting[0].StartsWith("target", StringComparison.Ordinal))
                            {
                                // Every key beginning with "target" (target1, target2, …) adds one
                                // entry, and the list keeps the order in which they appear in the
                                // file.
                                Setting.BackUp _backUp = new Setting.BackUp();
                                _backUp.strTargetDir = _strSetting[1];
                                _backUp.strDestSubFolderName = _strSetting[2];
                                _lstBackUpSetting.Add(_backUp);
                            }
                        }
                    }
                    // The separate log folder is only required when logchecked is not 1; otherwise
                    // the log is placed inside the dated backup folder and this path is never
                    // used.
                    if (_bLogChecked == false && System.IO.Directory.Exists(_strLogDestPath) == false)
                    {
                        Console.WriteLine("エラー：ログファイル配置フォルダー " + _strLogDestPath + " は存在しません。"
                            + Environment.NewLine + "バックアップの設定を修正するか、または " + _strLogDestPath + " ディレクトリを作成してください。");
                        Console.ReadKey();
                        return;
                    }
                    // Directory.Exists is false for an empty string, so passing this check also
                    // guarantees the destination is non-empty for the last-character test below.
                    if (System.IO.Directory.Exists(_strBackUpLocationPath) == false)
                    {
                        Console.WriteLine("エラー：バックアップ配置フォルダー " + _strBackUpLocationPath + " は存在しません。"
                            + Environment.NewLine + "バックアップの設定を修正するか、または " + _strBackUpLocationPath + " ディレクトリを作成してください。");
                        Console.ReadKey();
                        return;
                    }
                    // All targets are checked before anything is copied, and the first missing one
                    // ends the run with nothing written.
                    foreach (Setting.BackUp _backUp in _lstBackUpSetting)
                    {
                        if (System.IO.Directory.Exists(_backUp.strTargetDir) == false)
                        {
                            Console.WriteLine("バックアップ対象フォルダー " + _backUp.strTargetDir + " は存在しません。"
                            + Environment.NewLine + "バックアップの設定を修正してください。");
                            Console.ReadKey();
                            return;
                        }
                    }

                    // ディレクトリパスがディレクトリ区切り文字で終わっていることを保証する
                    if (_strBackUpLocationPath[_strBackUpLocationPath.Length - 1] != System.IO.Path.DirectorySeparatorChar)
                    {
                        // With "D:\bk" this becomes "D:\bk\", so the timestamp can be appended
                        // directly.
                        _strBackUpLocationPath = _strBackUpLocationPath + System.IO.Path.DirectorySeparatorChar;
                    }
                    // Only normalised when the separate log folder is in use, which is also the
                    // only case where it passed the existence check and so has a last character.
                    if (_bLogChecked == false && _strLogDestPath[_strLogDestPath.Length - 1] != System.IO.Path.DirectorySeparatorChar)
                    {
                        _strLogDestPath = _strLogDestPath + System.IO.Path.DirectorySeparatorChar;
                    }
                    foreach (Setting.BackUp _backUp in _lstBackUpSetting)
                    {
                        if (_backUp.strTargetDir[_backUp.strTargetDir.Length - 1] != System.IO.Path.DirectorySeparatorChar)
                        {
                            _backUp.strTargetDir = _backUp.strTargetDir + System.IO.Path.DirectorySeparatorChar;
                        }
                        // The subfolder name gets a separator too, so each pair below ends in a
                        // directory path such as "C:\data\" + "|" + "D:\bk\20240101-120000\docs\";
                        // an empty name copies the target straight into the dated folder.
                        if (_backUp.strDestSubFolderName != "" && _backUp.strDestSubFolderName[_backUp.strDestSubFolderName.Length - 1] != System.IO.Path.DirectorySeparatorChar)
                        {
                            _backUp.strDestSubFolderName = _backUp.strDestSubFolderName + System.IO.Path.DirectorySeparatorChar;
                        }
                    }

                    // バックアップを作成する場所を決める
                    _strBackUpLocationFullPath = _strBackUpLocationPath + _strDateTimeStamp + System.IO.Path.DirectorySeparatorChar;
                    // Refusing an existing folder keeps a backup from being merged into one
                    // already made with the same timestamp.
                    if (System.IO.Directory.Exists(_strBackUpLocationFullPath) == true)
                    {
                        Console.WriteLine("エラー：バックアップファイルの配置場所 " + _strBackUpLocationFullPath + " は既に存在したためバックアップを中止しました。"
                            + Environment.NewLine + "もう一度バックアップ処理を実行してください。");
                        Console.ReadKey();
                        return;
                    }

                    foreach (Setting.BackUp _backUp in _lstBackUpSetting)
                    {
                        // The "|" joined strings, not the Setting objects, are what
                        // BulkCopyDirectory receives.
                        _LstOperateSetting.Add(_backUp.strTargetDir + "|" + _strBackUpLocationFullPath + _backUp.strDestSubFolderName);
                    }

                    if (_bLogChecked == true)
                    {
                        // With logchecked on and destination "D:\bk\", the log becomes
                        // D:\bk\<stamp>\dirBackUp_<stamp>.log, sitting beside the copied folders.
                        _strLogFileFullName = _strBackUpLocationFullPath + "dirBackUp_" + _strDateTimeStamp + ".log";
                    }
                    else
                    {
                        _strLogFileFullName = _strLogDestPath + "dirBackUp_" + _strDateTimeStamp + ".log";
                    }

                    // The log object is created before copying starts, but it is only written to
                    // after BulkCopyDirectory returns.
                    _backUpLog = new FileConnect.Log(_strLogFileFullName, true, Encoding.Default);
                    Console.WriteLine("バックアップ処理を開始しました。");
                    Console.WriteLine();
                    // _strResult is filled through ref with the summary text, and the int return
                    // selects which message below is shown; ProgressDisp and MessageDisp are
                    // called back during the copy.
                    _iResult = _directoryOperate.BulkCopyDirectory(ref _strResult, _LstOperateSetting, ProgressDisp, MessageDisp);
                    // The cursor is reset to the top-left corner after the progress line was
                    // redrawn in place; for a return code other than 0, -1 or -2, no branch clears
                    // the screen and only the log-file line below is printed.
                    Console.CursorTop = 0;
                    Console.CursorLeft = 0;
                    // 0 is full success, -1 means some files failed, -2 means processing stopped;
                    // each branch mirrors the same three lines to console and log.
                    if (_iResult == 0)
                    {
                        Console.Clear();
                        Console.WriteLine("バックアップ処理が問題なく完了しました。");
                        Console.WriteLine("");
                        Console.WriteLine(_strResult);
                        _backUpLog.WriteLine("バックアップ処理が問題なく完了しました。");
                        _backUpLog.WriteLine("");
                        _backUpLog.WriteLine(_strResult);
                    }
                    else if (_iResult == -1)
                    {
                        Console.Clear();
                        Console.WriteLine("一部ファイルのバックアップに失敗しました。");
                        Console.WriteLine("");
                        Console.WriteLine(_strResult);
                        _backUpLog.WriteLine("一部ファイルのバックアップに失敗しました。");
                        _backUpLog.WriteLine("");
                        _backUpLog.WriteLine(_strResult);
                    }
                    else if (_iResult == -2)
                    {
                        Console.Clear();
                        Console.WriteLine("バックアップ処理中に問題が発生したため処理を中止しました。");
                        Console.WriteLine("");
                        Console.WriteLine(_strResult);
                        _backUpLog.WriteLine("バックアップ処理中に問題が発生したため処理を中止しました。");
                        _backUpLog.WriteLine("");
                        _backUpLog.WriteLine(_strResult);
                    }
                    // Printed for every return code so the user always learns where the log was
                    // written.
                    Console.WriteLine("この処理に関するログファイルは " + _strLogFileFullName + " です。");
                    Console.ReadKey();
                }
                else
                {
                    Console.WriteLine("エラー：設定ファイルが見つかりません。"
                        + Environment.NewLine + "設定ファイルを作成したうえで実行してください。");
                    Console.ReadKey();
                }
            }
            catch (Exception ex)
            {
                // Nothing is written to the log here, since the exception may come before the log
                // object exists.
                Console.Clear();
                Console.WriteLine("問題が発生したため処理を中止しました。");
                Console.WriteLine("");
                Console.WriteLine(ex.Message);
                Console.ReadKey();
                return;
            }
        }

        /// <summary>
        /// Writes without a newline, so any line breaks must come inside the message itself.
        /// </summary>
        static void MessageDisp(string dispMessage)
        {
            Console.Write(dispMessage);
        }

        /// <summary>
        /// Only the overall counters are used; the per-directory arguments are accepted to match
        /// the callback signature.
        /// </summary>
        static void ProgressDisp(string dispSourceDirectory, string dispDestinationDirectory, long progress, long fileCount, long overallProgress, long overallFileCount)
        {
            // Redraws only on the first file and on every 4000th one, limiting console writes on
            // large copies.
            if (overallProgress == 1L || overallProgress % 4000L == 0L)
            {
                double _dPercentage = 0;
                // For example, 4000 of 10000 files gives 40, and 1 of 3 gives 33.33…, which rounds
                // to 33.
                _dPercentage = (double)overallProgress / overallFileCount * 100.0;
                // Halves round up rather than to even: 1 of 8 files is 12.5 and shows as 13.
                _dPercentage = Math.Round(_dPercentage, MidpointRounding.AwayFromZero);
                // Returning to column 0 makes each update overwrite the previous percentage on the
                // same line.
                Console.CursorLeft = 0;
                Console.Write("現在 " + _dPercentage.ToString() + " % 処理が完了しています。");
            }
        }
    }
}
