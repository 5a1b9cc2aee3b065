// Stand-in for the product's registry library (Lorvolin.Bus.Asx.FW.RegistryLib): the state of the
// file move from the old vendor folders (Lorvolin) to the new ones (garsaVik), read from the
// DWORD FileMoveState in HKLM\SOFTWARE\garsaVik\ASM300, and the path chosen from it.
using Microsoft.Win32;

namespace Lorvolin.Bus.Asx.FW.RegistryLib
{
    /// <summary>
    /// ファイル移動状態の管理
    /// </summary>
    public static class RegistryMove
    {
        /// <summary>ファイル移動状態</summary>
        public enum FileMoveState
        {
            /// <summary>移動未完了（キー・値なし、その他の値）</summary>
            StateNotMoved = 0,
            /// <summary>ファイル置き場ファイルの移動完了（旧パス残り）</summary>
            StateNew_End = 1,
            /// <summary>移動完了、旧パス削除済み</summary>
            StateAllComp_Old_Delete = 2,
        }

        /// <summary>ファイル移動状態のレジストリキー（新パス）</summary>
        private const string _regKeyNew = "SOFTWARE\\garsaVik\\ASM300";

        /// <summary>
        /// ファイル移動状態の取得（HKLM）
        /// </summary>
        /// <returns>ファイル移動状態</returns>
        public static FileMoveState GetFileMoveStateLocalMachine()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_regKeyNew, false))
            {
                object value = key?.GetValue("FileMoveState");
                if (value is int state
                    && (state == (int)FileMoveState.StateNew_End || state == (int)FileMoveState.StateAllComp_Old_Delete))
                {
                    return (FileMoveState)state;
                }
                return FileMoveState.StateNotMoved;
            }
        }

        /// <summary>
        /// ファイル移動状態から使用するパスを選択
        /// </summary>
        /// <param name="oldPath">旧パス</param>
        /// <param name="newPath">新パス</param>
        /// <returns>移動完了なら新パス、それ以外は旧パス</returns>
        public static string FileMoveInstallPass(string oldPath, string newPath)
        {
            return GetFileMoveStateLocalMachine() == FileMoveState.StateNotMoved ? oldPath : newPath;
        }
    }
}
