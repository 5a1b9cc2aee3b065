// LICENCE STAND-IN for the product's licence library (Lorvolin.Bus.Asx.FW.Common). It always
// refuses: it holds no option, no period check passes and the start date never comes. No key,
// setting, date or environment variable makes it grant anything.
using System;
using System.Collections.Generic;

namespace Lorvolin.Bus.Asx.FW.Common
{
    /// <summary>
    /// 共通定数管理
    /// </summary>
    public static class ConstantManager
    {
        /// <summary>ライセンスされたオプション機能一覧</summary>
        public static List<LicenceKeyManage.OptionFunction> OptionList = new List<LicenceKeyManage.OptionFunction>();
    }

    /// <summary>ライセンスキー区分</summary>
    public enum RegistKeyCategory
    {
        Permanent,
        Effective,
    }

    /// <summary>
    /// オプションライセンス情報
    /// </summary>
    public class RegistKeyInfoOption
    {
        /// <summary>ライセンスキー区分</summary>
        public RegistKeyCategory Category { get; set; }
        /// <summary>オプション機能</summary>
        public int Function { get; set; }
        /// <summary>登録日</summary>
        public DateTime RegistrationDate { get; set; }
    }

    /// <summary>
    /// ライセンスキー管理（常に拒否するスタンドイン）
    /// </summary>
    public class LicenceKeyManage
    {
        /// <summary>オプション機能</summary>
        public enum OptionFunction
        {
            WebAPI,
        }

        #region インスタンス
        private static readonly LicenceKeyManage _instance = new LicenceKeyManage();

        /// <summary>インスタンス</summary>
        public static LicenceKeyManage Instance { get { return _instance; } }

        /// <summary>インスタンス（レジストリ直接参照）</summary>
        public static LicenceKeyManage InstanceDirect { get { return _instance; } }
        #endregion

        #region 公開メソッド
        /// <summary>
        /// レジストリからライセンス情報取得（スタンドインは何も読まない）
        /// </summary>
        public void GetRegistryDirect(bool flag)
        {
        }

        /// <summary>オプションライセンス一覧（常に空）</summary>
        public List<RegistKeyInfoOption> RegistKeyInfoOption
        {
            get { return new List<RegistKeyInfoOption>(); }
        }

        /// <summary>
        /// 期間ライセンスの期限チェック（常に期限外）
        /// </summary>
        public bool CheckRegistKeyPeriod(DateTime registrationDate, ref int remain)
        {
            return false;
        }

        /// <summary>起動可能日時（来ない）</summary>
        public DateTime StartDate
        {
            get { return DateTime.MaxValue; }
        }
        #endregion
    }
}
