/*
 * Holds one backup target: source folder and destination subfolder name.
 */
namespace Setting
{
    // バックアップ対象フォルダーの設定
    class BackUp
    {
        public string strTargetDir;
        public string strDestSubFolderName;
    }
}
