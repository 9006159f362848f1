/*
 * Defines a convolution kernel as a weight grid with divisor, offset and an absolute flag, plus
 * five preset 3x3 kernels built once in the static constructor.
 */
namespace ZaltaVex.Licensing.v3
{
	public struct ConvolutionKernel
	{
		public static readonly ConvolutionKernel Identity;

		public static readonly ConvolutionKernel Blur;

		public static readonly ConvolutionKernel Sharpen;

		public static readonly ConvolutionKernel EdgeDetect;

		public static readonly ConvolutionKernel HorizontalSobel;

		public readonly int[,] Weights;

		public readonly int Divisor;

		public readonly int Offset;

		public readonly int Rows;

		public readonly int Columns;

		public readonly bool IsAbsolute;

		/// <summary>
		/// Leaves IsAbsolute false; every preset below uses this overload.
		/// </summary>
		public ConvolutionKernel(int[,] weights, int divisor, int offset)
			: this(weights, divisor, offset, false)
		{
		}

		public ConvolutionKernel(int[,] weights, int divisor, int offset, bool isAbsolute)
		{
			// Stores the caller's array by reference, so later edits to it show through this
			// kernel.
			int[,] array = this.Weights = weights;
			this.Divisor = divisor;
			this.Offset = offset;
			// Sizes come from the array bounds: a 3x3 grid has upper bounds 2 and 2, giving 3 rows
			// and 3 columns.
			this.Rows = weights.GetUpperBound(0) + 1;
			this.Columns = array.GetUpperBound(1) + 1;
			this.IsAbsolute = isAbsolute;
		}

		public ConvolutionKernel(ConvolutionKernel source)
		{
			this.Weights = source.Weights;
			this.Divisor = source.Divisor;
			this.Offset = source.Offset;
			this.Rows = source.Rows;
			this.Columns = source.Columns;
			this.IsAbsolute = source.IsAbsolute;
		}

		/// <summary>
		/// Copies fields only, so the clone shares the same Weights array.
		/// </summary>
		public ConvolutionKernel Clone()
		{
			return new ConvolutionKernel(this);
		}

		static ConvolutionKernel()
		{
			int[,] identityWeights = new int[3, 3];
			identityWeights[1, 1] = 1;
			Identity = new ConvolutionKernel(identityWeights, 1, 0);
			// Nine weights of 1 sum to 9, matching the divisor.
			Blur = new ConvolutionKernel(new int[,]
			{
				{ 1, 1, 1 },
				{ 1, 1, 1 },
				{ 1, 1, 1 }
			}, 9, 0);
			// Center 11 minus four 2s gives 3, matching the divisor.
			Sharpen = new ConvolutionKernel(new int[,]
			{
				{ 0, -2, 0 },
				{ -2, 11, -2 },
				{ 0, -2, 0 }
			}, 3, 0);
			// Here and in HorizontalSobel the weights sum to zero, and the offset is 127.
			EdgeDetect = new ConvolutionKernel(new int[,]
			{
				{ -1, 0, -1 },
				{ 0, 4, 0 },
				{ -1, 0, -1 }
			}, 1, 127);
			HorizontalSobel = new ConvolutionKernel(new int[,]
			{
				{ 1, 1, 1 },
				{ 0, 0, 0 },
				{ -1, -1, -1 }
			}, 1, 127);
		}
	}
}
