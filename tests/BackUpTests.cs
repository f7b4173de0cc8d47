/*
 * Tests the backup end to end and the bulk copy routine on its own. The theory builds temporary
 * source trees and a dirBackUp.dat settings file in a fresh folder, runs the built program there,
 * then checks the copied tree, the log file and the captured screen text. The two facts call
 * BulkCopyDirectory directly: one uncopyable file is skipped with result -1, and an unmakeable
 * destination aborts with -2.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace dirBackUp.Tests
{
    public class BackUpTests
    {
        static string NewFolder()
        {
            // A random name under the temp folder keeps each case's files apart.
            string _strDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
            System.IO.Directory.CreateDirectory(_strDir);
            return _strDir;
        }

        // 端末から起動したように本体を実行し、キーを一つ送って画面の出力を返す
        static string RunProgram(string folder)
        {
            // script -qec runs the command in a pseudo-terminal and sends its typescript to
            // /dev/null; the program's screen text goes to out.txt instead.
            ProcessStartInfo _info = new ProcessStartInfo("script");
            _info.ArgumentList.Add("-qec");
            _info.ArgumentList.Add("dotnet '" + System.IO.Path.Combine(AppContext.BaseDirectory, "dirBackUp.dll") + "' > out.txt");
            _info.ArgumentList.Add("/dev/null");
            _info.WorkingDirectory = folder;
            _info.RedirectStandardInput = true;
            _info.RedirectStandardOutput = true;
            using (Process _process = Process.Start(_info))
            {
                _process.StandardInput.Write("x");
                _process.StandardInput.Close();
                // Draining standard output before waiting keeps a full pipe from blocking the
                // child and thus the wait.
                _process.StandardOutput.ReadToEnd();
                _process.WaitForExit();
            }
            return System.IO.File.ReadAllText(System.IO.Path.Combine(folder, "out.txt"));
        }

        [Theory]
        [InlineData("0", true, "two")]
        [InlineData("1", true, "two")]
        [InlineData("0", false, "two")]
        // サブフォルダー名が空なら日付のフォルダーへ直接コピーする
        [InlineData("0", true, "")]
        public void MainBacksUpTargetsAndWritesLog(string logChecked, bool targetExists, string subFolder)
        {
            string _strRoot = NewFolder();
            string _strDest = _strRoot + "/dest";
            // When targetExists is false, target2 names a folder never created, so the whole
            // backup must be refused.
            string _strTarget2 = _strRoot + (targetExists ? "/src2" : "/missing");
            System.IO.Directory.CreateDirectory(_strRoot + "/src1/sub/deep");
            System.IO.Directory.CreateDirectory(_strRoot + "/src1/empty");
            System.IO.Directory.CreateDirectory(_strRoot + "/src2");
            System.IO.Directory.CreateDirectory(_strDest);
            // logchecked が 1 のときはログフォルダーがなくてもよい
            if (logChecked == "0")
            {
                System.IO.Directory.CreateDirectory(_strRoot + "/log");
            }
            System.IO.File.WriteAllText(_strRoot + "/src1/a.txt", "a");
            System.IO.File.WriteAllText(_strRoot + "/src1/sub/deep/b.txt", "b");
            System.IO.File.WriteAllText(_strRoot + "/src2/c.txt", "c");
            // Settings are name|value lines; each target line adds the subfolder name as a third
            // field.
            System.IO.File.WriteAllLines(_strRoot + "/dirBackUp.dat", new string[] { "logfolder|" + _strRoot + "/log", "logchecked|" + logChecked,
                "destination|" + _strDest, "target1|" + _strRoot + "/src1|one", "target2|" + _strTarget2 + "|" + subFolder });

            string _strOut = RunProgram(_strRoot);

            if (targetExists == false)
            {
                Assert.Contains("バックアップ対象フォルダー " + _strTarget2 + " は存在しません。", _strOut);
                Assert.Empty(System.IO.Directory.GetFileSystemEntries(_strDest));
                // The missing-target case uses only logchecked 0, so the log folder exists and
                // must stay empty.
                Assert.Empty(System.IO.Directory.GetFileSystemEntries(_strRoot + "/log"));
                return;
            }
            // Exactly one new folder must appear; its name is reused below for the log file name.
            string _strStampDir = Assert.Single(System.IO.Directory.GetDirectories(_strDest)) + "/";
            Assert.Equal("a", System.IO.File.ReadAllText(_strStampDir + "one/a.txt"));
            Assert.Equal("b", System.IO.File.ReadAllText(_strStampDir + "one/sub/deep/b.txt"));
            Assert.True(System.IO.Directory.Exists(_strStampDir + "one/empty"));
            // With an empty subFolder, target2's files land directly in the stamp folder.
            string _strTarget2Dest = _strStampDir + (subFolder == "" ? "" : subFolder + "/");
            Assert.Equal("c", System.IO.File.ReadAllText(_strTarget2Dest + "c.txt"));
            // Three files in total, so one processed file gives the expected 33 %.
            Assert.Contains("現在 33 % 処理が完了しています。", _strOut);

            string _strLogName = "dirBackUp_" + System.IO.Path.GetFileName(_strStampDir.TrimEnd('/')) + ".log";
            // logchecked 1 puts the log inside the stamp folder, 0 in the configured log folder.
            string _strLogFile = (logChecked == "1" ? _strStampDir : _strRoot + "/log/") + _strLogName;
            string[] _strLogLines = System.IO.File.ReadAllLines(_strLogFile);
            // Source paths show a trailing / and src1 reports 2 / 2 for a.txt and b.txt.
            Assert.Equal(new string[] { "バックアップ処理が問題なく完了しました。", "",
                _strRoot + "/src1/ → " + _strStampDir + "one/：2 / 2 ファイルをコピーしました。",
                _strRoot + "/src2/ → " + _strTarget2Dest + "：1 / 1 ファイルをコピーしました。", "" }, _strLogLines);
            foreach (string _strLine in _strLogLines)
            {
                Assert.Contains(_strLine, _strOut);
            }
            Assert.Contains("この処理に関するログファイルは " + _strLogFile + " です。", _strOut);
        }

        [Fact]
        public void BulkCopyDirectoryGoesOnPastAFileItCannotCopy()
        {
            string _strRoot = NewFolder();
            System.IO.Directory.CreateDirectory(_strRoot + "/src");
            System.IO.File.WriteAllText(_strRoot + "/src/good.txt", "good");
            // 参照先のないシンボリックリンクはコピーできない
            System.IO.File.CreateSymbolicLink(_strRoot + "/src/broken", _strRoot + "/none");
            List<string> _lstMessage = new List<string>();
            string _strLastProgress = "";
            string _strResult = "";

            // The progress callback keeps only its last call, as text.
            int _iResult = new DirectoryConnect.DirectoryOperate().BulkCopyDirectory(ref _strResult, new List<string> { _strRoot + "/src/|" + _strRoot + "/dest/" },
                (source, destination, progress, fileCount, overallProgress, overallFileCount) => _strLastProgress = progress + "/" + fileCount + " " + overallProgress + "/" + overallFileCount,
                message => _lstMessage.Add(message));

            Assert.Equal(-1, _iResult);
            Assert.Equal("good", System.IO.File.ReadAllText(_strRoot + "/dest/good.txt"));
            Assert.Contains("コピー失敗：" + _strRoot + "/src/broken（", _strResult);
            Assert.Contains("1 / 2 ファイルをコピーしました。", _strResult);
            Assert.Contains(_strRoot + "/src/broken", Assert.Single(_lstMessage));
            // The broken link still counts in progress, so the last call reads 2/2 2/2 despite the
            // failure.
            Assert.Equal("2/2 2/2", _strLastProgress);
        }

        [Fact]
        public void BulkCopyDirectoryStopsWhenADestinationCannotBeMade()
        {
            string _strRoot = NewFolder();
            System.IO.Directory.CreateDirectory(_strRoot + "/src");
            System.IO.File.WriteAllText(_strRoot + "/src/a.txt", "a");
            // コピー先フォルダーの場所にファイルがある
            System.IO.File.WriteAllText(_strRoot + "/blocked", "");
            string _strResult = "";

            // Both pairs share a valid source, so counting succeeds; creating the first
            // destination then fails on the file named blocked.
            int _iResult = new DirectoryConnect.DirectoryOperate().BulkCopyDirectory(ref _strResult,
                new List<string> { _strRoot + "/src/|" + _strRoot + "/blocked/", _strRoot + "/src/|" + _strRoot + "/later/" },
                (source, destination, progress, fileCount, overallProgress, overallFileCount) => { }, message => { });

            Assert.Equal(-2, _iResult);
            Assert.Contains("処理を中止しました：", _strResult);
            // The abort ends the pair loop, so the second destination is never created.
            Assert.False(System.IO.Directory.Exists(_strRoot + "/later"));
        }
    }
}
