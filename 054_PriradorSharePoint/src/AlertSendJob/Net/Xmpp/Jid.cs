using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    /// <summary>
    /// Represents a Jabber ID.
    /// </summary>
    [Serializable]
    public class Jid
    {
        private string _node = string.Empty;
        private string _domain = string.Empty;
        private string _resource = string.Empty;

        /// <summary>
        /// An empty Jid.
        /// </summary>
        public static readonly Jid Empty = new Jid();

        /// <summary>
        /// Leaves the domain empty without going through ValidateDomain, which would reject it.
        /// Empty is printed as an empty string.
        /// </summary>
        protected Jid()
        {
        }

        /// <summary>
        /// Создает экземпляр класса Jid.
        /// </summary>
        /// <param name="domain">Домен.</param>
        public Jid(string domain)
        {
            // Each setter validates, so an invalid part throws here. A null or empty domain always
            // throws.
            Domain = domain;
        }

        /// <summary>
        /// Создает экземпляр класса Jid.
        /// </summary>
        /// <param name="node">Логин.</param>
        /// <param name="domain">Домен.</param>
        public Jid(string node, string domain)
        {
            Node = node;
            Domain = domain;
        }

        /// <summary>
        /// Создает экземпляр класса Jid.
        /// </summary>
        /// <param name="node">Логин.</param>
        /// <param name="domain">Домен.</param>
        /// <param name="resource">Ресурс.</param>
        public Jid(string node, string domain, string resource)
        {
            Node = node;
            Domain = domain;
            Resource = resource;
        }

        /// <summary>
        /// Serves as a hash function for a particular type. (Inherited from <see cref="Object"/>.)
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // Lowercasing the printed form keeps the hash in step with Equals, which compares that
            // same form case-insensitively. The resource is included, so "a@host/x" and "a@host/y"
            // hash differently.
            return this.ToString().ToLowerInvariant().GetHashCode();
        }

        /// <summary>
        /// Operator "==" 
        /// </summary>
        /// <param name="jid1">First jid instance.</param>
        /// <param name="jid2">Second jid instance.</param>
        /// <returns>True, if equals.</returns>
        public static bool operator ==(Jid jid1, Jid jid2)
        {
            // object.Equals handles nulls (both null is true, one null is false) and otherwise
            // calls Equals(object). Writing jid1 == jid2 here would recurse into this operator.
            return object.Equals(jid1, jid2);
        }

        /// <summary>
        /// Получает строковое представление Jid.
        /// </summary>
        /// <param name="jid">The jid.</param>
        /// <returns>Результат преобразования.</returns>
        public static implicit operator string(Jid jid)
        {
            // Requires a non-null jid.
            return jid.ToString();
        }

        /// <summary>
        /// Получает экземпляр класса Jid из строки.
        /// </summary>
        /// <param name="stringJid">Строковое представление Jid.</param>
        /// <returns>Результат преобразования.</returns>
        public static explicit operator Jid(string stringJid)
        {
            return Parse(stringJid);
        }

        /// <summary>
        /// Операция "!=" для бщего пользования.
        /// </summary>
        /// <param name="jid1">Первый экземпляр JID.</param>
        /// <param name="jid2">Второй экземпляр JID.</param>
        /// <returns>Истина, если не равны.</returns>
        public static bool operator !=(Jid jid1, Jid jid2)
        {
            return !(jid1 == jid2);
        }

        /// <summary>
        /// Determines whether the specified <see cref="Object"/> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="Object"/> to compare with this instance.</param>
        /// <returns>
        /// 	<c>true</c> if the specified <see cref="Object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // Only Jid instances can be equal, so a string with the same text compares unequal.
            if (!(obj is Jid))
            {
                return false;
            }

            // The whole printed form is compared, resource included, ignoring case:
            // "User@Host/Home" equals "user@host/home".
            if (string.Compare(ToString(), obj.ToString(), true) == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Сравнивает Jid. Данный метод создан для удобства сравнения и позволяет игнорировать ресурс.
        /// </summary>
        /// <param name="jid1">Первый JID.</param>
        /// <param name="jid2">Второй JID.</param>
        /// <param name="ignoryResource">Если равно true, то ресурсы не сравниваются.</param>
        /// <returns>Результат сравнения.</returns>
        public static bool Equals(Jid jid1, Jid jid2, bool ignoryResource)
        {
            if (jid1 == null && jid2 == null)
            {
                return true;
            }

            if (jid1 != null && jid2 != null)
            {
                if (ignoryResource)
                {
                    // FullNodeName drops the resource, so "user@host/a" equals "USER@host/b" here.
                    return string.Compare(jid1.FullNodeName, jid2.FullNodeName, true) == 0;
                }

                return jid1 == jid2;
            }

            return false;
        }

        /// <summary>
        /// Логин.<example>userName</example>
        /// </summary>
        public string Node
        {
            get { return this._node; }
            // Null is stored as empty, so Node is never null and ToString can test against
            // string.Empty alone.
            set { this._node = ValidateNode(value); }
        }

        /// <summary>
        /// Доменная часть.<example>domain.com</example>
        /// </summary>
        public string Domain
        {
            get { return this._domain; }
            set { this._domain = ValidateDomain(value); }
        }

        /// <summary>
        /// Ресурс.<example>home</example>
        /// </summary>
        /// <value>Ресурс.</value>
        public string Resource
        {
            get { return this._resource; }
            set { this._resource = ValidateResource(value); }
        }

        /// <summary>
        /// Получает стоковое значение Jid.
        /// </summary>
        /// <returns>Jid.</returns>
        public override string ToString()
        {
            // 255 is only the starting capacity; longer parts still fit.
            StringBuilder builder = new StringBuilder(255);

            // The '@' and '/' separators appear only when their part is non-empty: node "user",
            // domain "host" and resource "home" give "user@host/home", while a domain alone gives
            // "host".
            if (Node != string.Empty)
            {
                builder.Append(Node);
                builder.Append('@');
            }

            builder.Append(Domain);

            if (Resource != string.Empty)
            {
                builder.Append('/');
                builder.Append(Resource);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Возвращает полный идентификатор.
        /// </summary>
        public string FullNodeName
        {
            get
            {
                StringBuilder builder = new StringBuilder(255);

                if (Node != string.Empty)
                {
                    builder.Append(Node);
                    builder.Append('@');
                }

                builder.Append(Domain);

                return builder.ToString();
            }
        }

        /// <summary>
        /// Получает экземпляр Jid.
        /// </summary>
        /// <param name="jidString">Jid в строковом представлении.</param>
        /// <returns>Экземпляр Jid.</returns>
        public static Jid Parse(string jidString)
        {
            return Jid.ParseInternal(jidString, false);
        }

        /// <summary>
        /// Пытается разобрать Jid из строкового представления.
        /// </summary>
        /// <param name="jidString">Jid в строковом представлении.</param>
        /// <param name="jid">Результат.</param>
        /// <returns>True, если разбор завершился успехом.</returns>
        public static bool TryParse(string jidString, out Jid jid)
        {
            // TryParse returns true for an empty string and still throws on null.
            jid = Jid.ParseInternal(jidString, true);
            return jid != null;
        }

        /// <summary>
        /// Получает экземпляр класса Jid.
        /// </summary>
        /// <param name="jidString">Jid в строковом представлении.</param>
        /// <param name="success">Не генерировать ошибку в случае неуспеха преобразования.</param>
        /// <returns>
        /// Экземпляр класса Jid.
        /// </returns>
        internal static Jid ParseInternal(string jidString, bool success)
        {
            // A null string throws even when called from TryParse.
            if (jidString == null)
            {
                throw new ArgumentNullException("jidString");
            }

            if (jidString == string.Empty)
            {
                // Every empty input returns the same shared Empty instance, not a new Jid.
                return Jid.Empty;
            }

            // The match is anchored, so the whole string must fit. The node may not contain '@' or
            // '/', and the domain allows only ASCII letters, digits, '.' and '-'. The first '@'
            // therefore ends the node and the first '/' starts the resource, which may itself
            // contain '@' and '/'.
            Match match = Regex.Match(
                jidString,
                @"^(?<jid>((?<node>([\u0021\u0023-\u0025\u0028-\u002E\u0030-\u0039\u0028-\u002E\u0030-\u0039\u003B\u003D\u003F\u0041-\u007E\u0080-\uD7FF\uE000-\uFFFD]+))@)?(?<domain>([a-zA-Z0-9\x2E\x2D])+)(\x2F(?<resource>([\u0020-\uD7FF]|[\uE000-\uFFFD])*))?)$",
                RegexOptions.Compiled);

            if (match.Success)
            {
                // Groups that did not match yield empty values, which the setters accept for node
                // and resource.
                return new Jid(match.Groups["node"].Value, match.Groups["domain"].Value, match.Groups["resource"].Value);
            }

            if (!success)
            {
                throw new JidMalformedException(jidString);
            }

            return null;
        }

        /// <summary>
        /// Проверяет корректность идентификатора.
        /// </summary>
        /// <param name="node">Идентификатор.</param>
        /// <returns>Корректный идентификатор.</returns>
        public static string ValidateNode(string node)
        {
            if (node == null)
            {
                node = string.Empty;
            }

            if (node == string.Empty)
            {
                return node;
            }

            Match match = Regex.Match(
                node,
                @"^(?<node>([\u0021\u0023-\u0025\u0028-\u002E\u0030-\u0039\u0028-\u002E\u0030-\u0039\u003B\u003D\u003F\u0041-\u007E\u0080-\uD7FF\uE000-\uFFFD]+))$",
                RegexOptions.Compiled);

            if (match.Success)
            {
                return node;
            }

            throw new JidMalformedException("Invalid Jid Node: {0}.", node);
        }

        /// <summary>
        /// Проверяет корректность домена.
        /// </summary>
        /// <param name="domain">Домен.</param>
        /// <returns>Корректный домен.</returns>
        public static string ValidateDomain(string domain)
        {
            if (domain == null)
            {
                throw new ArgumentNullException("domain");
            }

            // The domain is the one required part, so empty is rejected like null.
            if (domain == string.Empty)
            {
                throw new ArgumentNullException("Domain is required.");
            }

            Match match = Regex.Match(
                domain,
                @"^(?<domain>([a-zA-Z0-9\x2E\x2D])+)$",
                RegexOptions.Compiled);

            if (match.Success)
            {
                return domain;
            }

            throw new JidMalformedException("Invalid Jid Domain: {0}.", domain);
        }

        /// <summary>
        /// Проверяет корректность ресурса.
        /// </summary>
        /// <param name="resource">Ресурс.</param>
        /// <returns>Корректный ресурс.</returns>
        public static string ValidateResource(string resource)
        {
            if (resource == null)
            {
                resource = string.Empty;
            }

            if (resource == string.Empty)
            {
                return resource;
            }

            // Control characters below U+0020 and surrogate code units fail, so characters outside
            // the Basic Multilingual Plane are rejected. Spaces, '@' and '/' are allowed.
            Match match = Regex.Match(
                resource,
                @"^(?<resource>([\u0020-\uD7FF]|[\uE000-\uFFFD])*)$",
                RegexOptions.Compiled);

            if (match.Success)
            {
                return resource;
            }

            throw new JidMalformedException("Invalid Jid Resource: {0}.", resource);
        }

        /// <summary>
        /// Removes the Resource from the JID and returns a new Instance of JID.
        /// </summary>
        /// <returns>A new JID instance without an XmlResource</returns>
        public Jid RemoveResource()
        {
            // Parsing FullNodeName returns a new Jid and leaves this one unchanged. For Empty it
            // returns the shared Empty instance.
            return Jid.Parse(this.FullNodeName);
        }
    }
}
