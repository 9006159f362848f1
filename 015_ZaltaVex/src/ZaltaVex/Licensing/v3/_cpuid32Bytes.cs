namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// x86 code run through CallWindowProcW as a stdcall window procedure. The wParam array arrives
	/// at [ebp+16], and ret 0x10 pops the four arguments.
	/// </summary>
	internal class _cpuid32Bytes
	{
		public _cpuid32Bytes()
		{
		}
		
		/// <summary>
		/// Writes leaf 0 to bytes 0-15 and leaf 1 to bytes 16-31. Bytes 32-47 are written only when
		/// extended leaf 0x80000001 is reported, so the buffer needs 48 bytes.
		/// </summary>
		internal static byte[] bytes =
		{
			85, //push ebp                
			139, 236, //mov ebp, esp
			96, //pushad
			139, 125, 16, //mov edi, nativeArray
			51, 192, //xor eax,eax
			15, 162, //cpuid
			137, 7, //mov [edi],eax
			137, 95, 4, //mov [edi+4],ebx
			137, 79, 8, //mov [edi+8],ecx
			137, 87, 12, //mov [edi+12],edx
			51, 192, //xor eax,eax
			64, //inc eax
			15, 162, //cpuid
			137, 71, 16, //mov [edi+16],eax
			129, 227, 255, 255, 255, 0, //and ebx,0x00FFFFFF
			137, 95, 20, //mov [edi+20],ebx
			137, 79, 24, //mov [edi+24],ecx
			137, 87, 28, //mov [edi+28],edx
			184, 0, 0, 0, 128, //mov eax,0x80000000
			15, 162, //cpuid
			61, 1, 0, 0, 128,   //cmp eax,0x80000001
			114, 19, //jl done
			184, 1, 0, 0, 128, //mov eax,0x80000001
			15, 162, //cpuid
			137, 71, 32,  //mov [edi+32],eax
			137, 95, 36,  //mov [edi+36],ebx
			137, 79, 40,  //mov [edi+40],ecx
			137, 87, 44, //mov [edi+44],edx
			97, //popad            
			51, 192, //xor eax, eax
			201,   //leave                
			194, 16, 0 //ret 0x10
		};
	}
}
