// REPLACEMENT for the product's database (Lorvolin.Bus.Asx.Logic.AsDB) and its setting models
// (Lorvolin.Bus.Asx.Logic.DataModel.SettingDataModel): each table's single row is read, serialized
// with XmlSerializer, from asdb\<table>.xml beside the running program. A missing or unreadable
// file throws, as a database error would.
using System;
using System.IO;
using System.Xml.Serialization;
using Lorvolin.Bus.Asx.Logic.DataModel.SettingDataModel;

namespace Lorvolin.Bus.Asx.Logic.AsDB
{
    /// <summary>
    /// 外部接続設定テーブル
    /// </summary>
    public class ExternalConnInfoSetting : IDisposable
    {
        /// <summary>
        /// 外部接続設定の取得
        /// </summary>
        public void GetExternalConnectionInfo(out ExternalConnInfoSettingModel model)
        {
            model = AsdbFile.Read<ExternalConnInfoSettingModel>("ExternalConnInfoSetting.xml");
        }

        /// <summary>後処理</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// 外部アクセスログ設定テーブル
    /// </summary>
    public class ExternalAccessLog : IDisposable
    {
        /// <summary>
        /// 外部アクセスログ設定の取得
        /// </summary>
        public void GetExternalAccessLog(out ExternalAccessLogModel model)
        {
            model = AsdbFile.Read<ExternalAccessLogModel>("ExternalAccessLog.xml");
        }

        /// <summary>後処理</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// asdbフォルダの一行ファイル読込み
    /// </summary>
    internal static class AsdbFile
    {
        /// <summary>
        /// 実行フォルダのasdb\ファイル名を読み込む
        /// </summary>
        public static T Read<T>(string fileName)
        {
            using (FileStream fs = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "asdb", fileName)))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(fs);
            }
        }
    }
}

namespace Lorvolin.Bus.Asx.Logic.DataModel.SettingDataModel
{
    /// <summary>
    /// 外部接続設定
    /// </summary>
    public class ExternalConnInfoSettingModel
    {
        /// <summary>外部接続(1:有効/2:無効)</summary>
        public int ExternalConnectionFlg { get; set; }
        /// <summary>ポート番号</summary>
        public int Port { get; set; }
        /// <summary>SSL(1:https)</summary>
        public int Ssl { get; set; }
        /// <summary>ユーザー認証(1:有効/2:無効)</summary>
        public int UserAuthenticationFlg { get; set; }
        /// <summary>認証方式(1:Basic/その他:Digest)</summary>
        public int Authentication { get; set; }
        /// <summary>ユーザーID</summary>
        public string UserId { get; set; }
        /// <summary>パスワード</summary>
        public string Password { get; set; }
    }

    /// <summary>
    /// 外部アクセスログ設定
    /// </summary>
    public class ExternalAccessLogModel
    {
        /// <summary>アクセスログ出力(1:する/2:しない)</summary>
        public int ExternalAccessLogFlg { get; set; }
        /// <summary>一ファイルあたりのサイズ(KByte)</summary>
        public int Size { get; set; }
        /// <summary>出力ファイル数</summary>
        public int FileNumber { get; set; }
    }
}
