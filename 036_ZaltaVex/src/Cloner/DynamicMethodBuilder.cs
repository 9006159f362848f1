using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System;
using System.Text;
using Microsoft.Win32;

namespace Cloner
{
	/// <summary>
	/// Converts a MethodDefinition into a runnable DynamicMethod. Bake resolves the signature
	/// types, then fills a DynamicILInfo with locals, IL and exception clauses. The ReturnType,
	/// OwnerType and parameter-type properties stay null until Bake has run.
	/// </summary>
	internal sealed class DynamicMethodBuilder
	{
		private Module scope;

		private MethodDefinition method;
		public Type ReturnType { get { return returnType; } }
		public Type OwnerType { get { return ownerType; } }

		public Type[] ParameterTypes { get { return parameterTypes; } }

		public Type[] AllParameterTypes { get { return allParameterTypes; } }

		public MethodDefinition Item
		{
			get { return method; }
		}

		public DynamicMethodBuilder(Module scope, MethodDefinition method)
		{
			this.scope = scope;
			this.method = method;
		}

		private Type ownerType;
		private Type returnType;
		private Type[] parameterTypes;
		private Type[] allParameterTypes;

		/// <summary>
		/// Steps run in a set order: resolve types, create the method, set the local signature,
		/// then write the body. Exception clauses are written before SetCode, and body tokens are
		/// issued through the same DynamicILInfo.
		/// </summary>
		internal System.Reflection.Emit.DynamicMethod Bake()
		{
			ownerType = TypeHelper.ResolveType(method.DeclaringType);
			returnType = TypeHelper.ResolveType(method.ReturnType);
			allParameterTypes = TypeHelper.ResolveTypes(method.ParamTypes);
			parameterTypes = allParameterTypes;

			// An instance method gets its owner type as a hidden first argument. For example,
			// Foo.M(int, string) becomes (Foo, int, string). ParameterTypes keeps the declared
			// list (int, string).
			if (!method.Static)
			{
				this.allParameterTypes = new Type[parameterTypes.Length + 1];
				this.allParameterTypes[0] = ownerType;
				if (parameterTypes.Length > 0)
					Array.Copy(parameterTypes, 0, this.allParameterTypes, 1, parameterTypes.Length);
			}

			System.Reflection.Emit.DynamicMethod dynamicMethod = this.CreateDynamicMethod(this.method.Name, returnType, this.allParameterTypes, ownerType);
			dynamicMethod.InitLocals = this.method.InitLocals;
			System.Reflection.Emit.DynamicILInfo code = dynamicMethod.GetDynamicILInfo();
			// construct a SignatureHelper to describe the local block that
			// is associated with this method
			SignatureHelper helper = SignatureHelper.GetLocalVarSigHelper();

			// Locals are added in declared order, so local index i in the IL refers to
			// LocalTypes[i].
			for (int i = 0; i < this.method.LocalTypes.Length; i++)
			{
				Type t = TypeHelper.ResolveType(this.method.LocalTypes[i]);
				helper.AddArgument(t);
			}

			byte[] sig = helper.GetSignature();
			code.SetLocalSignature(sig);

			using (MemoryStream ms = new MemoryStream())
			using (BinaryWriter writer = new BinaryWriter(ms))
			{
				this.method.BodyWriter.WriteBody(this.method, writer, code);

				// hack needed to align MSIL stream
				if (this.method.Exceptions.Length != 0)
				{
					// Adding 3 and then clearing the low two bits rounds the position up to a
					// multiple of 4. For example, 13 becomes 16, and 16 stays 16.
					ms.Position += 3;
					ms.Position &= ~3;

					byte[] bytes = GetExceptionBytes(code, this.method.Exceptions, this.method.FatExceptions);
					code.SetExceptions(bytes);
				}

				code.SetCode(ms.ToArray(), this.method.MaxStack);
			}

			return dynamicMethod;
		}

		/// <summary>
		/// Builds the method's exception-handling data section. The small format is used only when
		/// there are fewer than 21 clauses and fatFormat is false; otherwise the fat format is
		/// used.
		/// </summary>
		static byte[] GetExceptionBytes(System.Reflection.Emit.DynamicILInfo code, ExceptionHandler[] exceptions, bool fatFormat)
		{
			using (MemoryStream stream = new MemoryStream())
			using (BinaryWriter bw = new BinaryWriter(stream))
			{

				const int CorILMethod_Sect_FatFormat = 0x40;
				const int CorILMethod_Sect_EHTable = 0x01;

				// The small layout stores the section size in one byte: 20 clauses need 20*12+4 =
				// 244 bytes, which still fits, while 21 would need 256 and more would overflow.
				if (exceptions.Length < 21 && !fatFormat)
				{
					// In the small header, flag 1 marks an exception table. The size byte follows,
					// then two padding bytes.
					bw.Write((byte)1);
					bw.Write((byte)(exceptions.Length * 12 + 4));
					bw.Write(new byte[2]);

					// Exceptions
					foreach (ExceptionHandler e in exceptions)
						WriteSmallClause(code, bw, e);
				}
				else
				{
					// For 3 clauses the size is 3*24+4 = 76. It is written as three little-endian
					// bytes after the flags byte 0x41.
					int size = exceptions.Length * 24 + 4; // exception info is 24 byte long
					bw.Write((byte)(CorILMethod_Sect_FatFormat | CorILMethod_Sect_EHTable));
					bw.Write((byte)(size & 0xFF));
					bw.Write((byte)((size >> 8) & 0xFF));
					bw.Write((byte)((size >> 16) & 0xFF));

					// Exceptions
					foreach (ExceptionHandler e in exceptions)
						WriteFatClause(code, bw, e);
				}
				return stream.ToArray();
			}
		}

		/// <summary>
		/// A small clause is 2+2+1+2+1 bytes of fields plus a 4-byte token, 12 bytes in total.
		/// Offsets above 65535 or lengths above 255 are truncated by the casts.
		/// </summary>
		private static void WriteSmallClause(System.Reflection.Emit.DynamicILInfo code, BinaryWriter bw, ExceptionHandler e)
		{
			bw.Write((ushort)e.Kind);
			bw.Write((ushort)e.TryOffset);
			bw.Write((byte)e.TryLength);
			bw.Write((ushort)e.HandlerOffset);
			bw.Write((byte)e.HandlerLength);
			DumpExceptionToken(code, bw, e);
		}

		/// <summary>
		/// A fat clause is five 4-byte fields plus the 4-byte token, 24 bytes in total.
		/// </summary>
		private static void WriteFatClause(System.Reflection.Emit.DynamicILInfo code, BinaryWriter bw, ExceptionHandler e)
		{
			bw.Write((uint)e.Kind);
			bw.Write((uint)e.TryOffset);
			bw.Write((uint)e.TryLength);
			bw.Write((uint)e.HandlerOffset);
			bw.Write((uint)e.HandlerLength);
			DumpExceptionToken(code, bw, e);
		}

		/// <summary>
		/// Writes the clause's last 4 bytes. A catch clause writes a DynamicILInfo token for the
		/// caught type, a filter writes its filter offset, and any other kind writes zero.
		/// </summary>
		private static void DumpExceptionToken(System.Reflection.Emit.DynamicILInfo code, BinaryWriter bw, ExceptionHandler e)
		{
			switch (e.Kind)
			{
				case ExceptionHandlerType.Catch:
					bw.Write((uint)code.GetTokenFor(TypeHelper.ResolveType(e.CatchType).TypeHandle));
					break;
				case ExceptionHandlerType.Filter:
					bw.Write((uint)e.FilterOffset);
					break;
				default:
					bw.Write((uint)0);
					break;
			}
		}


		/// <summary>
		/// With no owner, the method is attached to the module and skips visibility checks. With an
		/// owner, it is attached to that type and keeps visibility checks.
		/// </summary>
		private System.Reflection.Emit.DynamicMethod CreateDynamicMethod(string name, Type returnType, Type[] parameterTypes, Type owner)
		{
			if (owner == null)
			{
				return new System.Reflection.Emit.DynamicMethod(name, returnType, parameterTypes, scope, true);
			}

			// FamANDAssem (2) | Family (4) equals 6, the value of Public, so the attributes amount
			// to Public | Static.
			const MethodAttributes ObligatoryAttributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Static;
			return new System.Reflection.Emit.DynamicMethod(name, ObligatoryAttributes, CallingConventions.Standard, returnType, parameterTypes, owner, false);
		}
	}

	sealed class TypeDefinitionSignature : TypeSpecification
	{
		public TypeDefinition[] ParameterTypes;

		public override TypeDefinitionKind Kind { get { return TypeDefinitionKind.Signature; } }

		public bool HasParameters
		{
			get { return ParameterTypes != null && ParameterTypes.Length > 0; }
		}

		public TypeDefinitionSignature(TypeDefinition returnType)
			: base(returnType)
		{
		}

		/// <summary>
		/// For example, two parameters A and B give the base name followed by "[[A],[B]]". Setting
		/// Name is not supported.
		/// </summary>
		public override string Name
		{
			get { return base.Name + SerializeParameterTypes(); }
			set { throw new NotSupportedException(); }
		}

		public override string FullName
		{
			get { return Name + ", " + AssemblyName.Name; }
		}

		string parameterLists;

		/// <summary>
		/// The string is cached on first use, so changes to ParameterTypes after that point don't
		/// change Name.
		/// </summary>
		string SerializeParameterTypes()
		{
			if (parameterLists != null)
				return parameterLists;

			StringBuilder sb = new StringBuilder();
			if (HasParameters)
			{
				sb.Append("[");
				for (int i = 0; i < ParameterTypes.Length; i++)
				{
					if (i > 0)
						sb.Append(",");
					sb.Append("[");

					sb.Append(ParameterTypes[i].FullName);
					sb.Append("]");
				}
				sb.Append("]");
			}
			parameterLists = sb.ToString();
			return parameterLists;
		}
	}

	class MemberDefinition
	{
		string name;

		public TypeDefinition DeclaringType;

		public virtual string Name
		{
			get { return name; }
			set { name = value; }
		}

		/// <summary>
		/// The backing field is set directly, so an overriding Name setter is not called during
		/// construction.
		/// </summary>
		public MemberDefinition(string name)
		{
			this.name = name;
		}
	}
}
