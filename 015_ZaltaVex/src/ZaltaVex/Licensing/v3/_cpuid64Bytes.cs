namespace ZaltaVex.Licensing.v3
{
	internal class _cpuid64Bytes
	{
		public _cpuid64Bytes()
		{
		}
		
		/// <summary>
		/// x64 version of the same routine. The wParam array arrives in r8 under the x64 calling
		/// convention, and rbx is saved because cpuid overwrites it.
		/// </summary>
		internal static byte[] bytes =
		{
			0X53,                   //push	rbx
			0X48, 0X33, 0XC0,       //xor	rax,rax
			0X0F, 0XA2,             //cpuid
			0X41, 0X89, 0X00,       //mov	[r8+0],eax
			0X41, 0X89, 0X58, 0X04,    //mov	[r8+4],ebx
			0X41, 0X89, 0X48, 0X08,    //mov	[r8+8],ecx
			0X41, 0X89, 0X50, 0X0C,    //mov	[r8+12],edx

			0X48, 0X33, 0XC0,       //xor	rax,rax
			0X48, 0XFF, 0XC0,       //inc	rax
			0X0F, 0XA2,             //cpuid

			0X41, 0X89, 0X40, 0X10,    //mov	[r8+16],eax
			0X48, 0X81, 0XE3, 0XFF, 0XFF, 0XFF, 0X00, //and	rbx,0x00FFFFFF
			0X41, 0X89, 0X58, 0X14,    //mov	[r8+20],ebx
			0X41, 0X89, 0X48, 0X18,    //mov	[r8+24],ecx
			0X41, 0X89, 0X50, 0X1C,    //mov	[r8+28],edx
			0X48, 0XB8, 0X00, 0X00, 0X00, 0X80, 0X00, 0X00, 0X00, 0X00, //mov rax, 0x80000000
			0X0F, 0XA2,             //cpuid
			0X48, 0X3D, 0X01, 0X00, 0X00, 0X80, //cmp rax,0x80000001
			0X72, 0X1C,             //jl done
			0X48, 0XB8, 0X01, 0X00, 0X00, 0X80, 0X00, 0X00, 0X00, 0X00, //mov rax, 0x80000001
			0X0F, 0XA2,             //cpuid
			0X41, 0X89, 0X40, 0X20,    //mov	[r8+32],eax
			0X41, 0X89, 0X58, 0X24,    //mov	[r8+36],ebx
			0X41, 0X89, 0X48, 0X28,    //mov	[r8+40],ecx
			0X41, 0X89, 0X50, 0X2C,    //mov	[r8+44],edx
			0X48, 0X33, 0XC0,       //xor	rax,rax
			0X48, 0XFF, 0XC0,       //inc	rax
			0X5B,                   //pop   rbx
			0XC3                    //ret
		};
	}
}
