/*
 * Rewrites a SharePoint field's schema XML node so that the column can be stored differently in
 * the database. ConfigureSchemaXml first asks the abstract IsTargetCysaRixColumn whether the field
 * is a target, and only then calls ConfigureFieldSchemaXml, whose steps run inside
 * TryCatch.RunWithoutException. The hidden override is checked first: when it is true, Hidden is
 * set to "TRUE" unless the node already holds "true" in any letter case, and Type and ReadOnly are
 * left alone. Otherwise, a non-empty type name from GetFieldTypeInDatabase writes both Type and
 * ReadOnly. The return value is true only when an attribute was written, so a subclass that
 * overrides none of the virtual hooks changes nothing, even for target columns.
 */
using Microsoft.SharePoint;
using System.Xml;
using System;
using Prirador.SharePoint.Cross_SiteLookupSelector.Helpers;

namespace Prirador.SharePoint.Cross_SiteLookupSelector.PriradorCustomAction
{
    /// <summary>列のデータベース型を変更するクラス</summary>
    public abstract class ColumnDatabaseImpl
    {
        #region Protected/Virtual methods

        /// <summary>
        /// 対象のフィールド情報であるかを判定します
        /// </summary>
        /// <param name="field">フィールド情報</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Artful")]
        protected internal abstract bool IsTargetCysaRixColumn(SPField field);

        /// <summary>
        /// フィールドがDB上で非表示かを返します。
        /// デフォルトでは常にfalseを返します。
        /// trueが返されるとスキーマのHiddenの属性が上書きされ、フィールドが非表示になります。
        /// </summary>
        /// <param name="field">フィールド情報</param>
        /// <returns>DB上で非表示ならtrue</returns>
        protected virtual bool IsHiddenInDatabase(SPField field)
        {
            // Returning false sends ConfigureFieldSchemaXml into its type-change branch. Returning
            // true writes Hidden="TRUE" when the node is not already hidden, and the Type and
            // ReadOnly attributes are then never touched for that field.
            return false;
        }

        /// <summary>
        /// フィールドがDB上で読み取り専用かを返します。
        /// デフォルトでは常にfalseを返します。
        /// trueが返されるとスキーマのReadOnlyの属性が上書きされます。
        /// </summary>
        /// <param name="field">フィールド情報</param>
        /// <returns>DB上で読み取り専用ならtrue</returns>
        protected virtual bool IsReadOnlyInDatabase(SPField field)
        {
            // This is read only when GetFieldTypeInDatabase gives a non-empty name. False then
            // writes ReadOnly="FALSE" explicitly, which overwrites a schema that had
            // ReadOnly="TRUE".
            return false;
        }

        /// <summary>
        /// フィールドのDB上でのフィールドの種類を返します。
        /// </summary>
        /// <remarks>
        /// デフォルトでは常に空欄を返します（フィールドの種類は変更されない）
        /// </remarks>
        protected virtual string GetFieldTypeInDatabase(SPField field)
        {
            // An empty or null result makes the type branch write nothing and report no change.
            // Any other string, such as a type name, is written to Type together with a ReadOnly
            // value, and the method then returns true.
            return "";
        }

        #endregion

        #region Public methods

        /// <summary>
        /// 列のスキーマを変更します
        /// </summary>
        /// <param name="field">列情報</param>
        /// <param name="nodeField">列のスキーマが記述されたノード情報</param>
        /// <returns>変更したならtrueを返します</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1045:DoNotPassTypesByReference", MessageId = "0#")]
        public virtual bool ConfigureSchemaXml(SPField field, XmlNode nodeField)
        {
            //結果項目
            bool isModify = false;

            //対象の列なら対応開始
            if (IsTargetCysaRixColumn(field))
            {
                //フィールド情報を取得し、修正する
                isModify = ConfigureFieldSchemaXml(field, nodeField);
            }

            //返却
            return isModify;
        }

        #endregion


        #region Implement methods

        /// <summary>
        /// 列のスキーマを変更します
        /// </summary>
        /// <param name="field">列情報</param>
        /// <param name="nodeField">列のスキーマが記述されたノード情報</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1045:DoNotPassTypesByReference", MessageId = "0#")]
        protected virtual bool ConfigureFieldSchemaXml(SPField field, XmlNode nodeField)
        {
            //結果保存項目
            bool isModify = false;

            //エラー発生しても処理を続けるために、TryCatchを実行
            TryCatch.RunWithoutException(() =>
            {
                //DB上で非表示となるなら、書き込み処理
                if (IsHiddenInDatabase(field))
                {
                    //スキーマのHidden属性を取得
                    string attrHidden = XMLUtility.GetNodeAttribute(nodeField, "Hidden");

                    //スキーマで非表示でない場合のみ書き込む
                    if (string.IsNullOrEmpty(attrHidden) || !attrHidden.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                    {
                        //非表示にする
                        XMLUtility.SetNodeAttribute(nodeField, "Hidden", "TRUE");

                        //成功フラグ
                        isModify = true;
                    }
                }
                else
                {
                    //フィールド種類の文字列を取得
                    string fieldTypeName = GetFieldTypeInDatabase(field);

                    //取得したフィールド種類文字列が有効な場合のみ設定します
                    if (!string.IsNullOrEmpty(fieldTypeName))
                    {
                        //スキーマ情報を変更
                        XMLUtility.SetNodeAttribute(nodeField, "Type", fieldTypeName);

                        //DB上で読み取り専用か確認し、スキーマ情報を変更
                        XMLUtility.SetNodeAttribute(nodeField, "ReadOnly", IsReadOnlyInDatabase(field) ? "TRUE" : "FALSE");

                        //成功フラグ
                        isModify = true;
                    }
                }
            });

            //結果返却
            return isModify;
        }

        #endregion
    }
}
