/*
 * Holds an integer convolution kernel: a weight grid with a divisor, an offset and a clamp flag,
 * plus five preset 3x3 kernels built once in the static constructor. Copies share one weight
 * array.
 */
namespace ZaltaVex.Licensing.v3
{
	internal struct ConvolutionKernel
	{
		public readonly int[,] Weights;

		public readonly int Divisor;

		public readonly int Offset;

		public readonly int Rows;

		public readonly int Columns;

		public readonly bool Clamp;

		public static readonly ConvolutionKernel Identity;

		public static readonly ConvolutionKernel BoxBlur;

		public static readonly ConvolutionKernel Sharpen;

		public static readonly ConvolutionKernel Laplacian;

		public static readonly ConvolutionKernel SobelHorizontal;

		public ConvolutionKernel(int[,] weights, int divisor, int offset)
		{
			this.Weights = weights;
			this.Divisor = divisor;
			this.Offset = offset;
			// GetUpperBound plus one gives each dimension's length, so a 3x5 grid yields Rows 3
			// and Columns 5.
			this.Rows = weights.GetUpperBound(0) + 1;
			this.Columns = weights.GetUpperBound(1) + 1;
			// This overload always leaves Clamp off.
			this.Clamp = false;
		}

		public ConvolutionKernel(int[,] weights, int divisor, int offset, bool clamp)
		{
			this.Weights = weights;
			this.Divisor = divisor;
			this.Offset = offset;
			this.Rows = weights.GetUpperBound(0) + 1;
			this.Columns = weights.GetUpperBound(1) + 1;
			this.Clamp = clamp;
		}

		public ConvolutionKernel(ConvolutionKernel other)
		{
			// Only the array reference is copied, so changing a cell of Weights on a clone also
			// changes the original.
			this.Weights = other.Weights;
			this.Divisor = other.Divisor;
			this.Offset = other.Offset;
			this.Rows = other.Rows;
			this.Columns = other.Columns;
			this.Clamp = other.Clamp;
		}

		public ConvolutionKernel Clone()
		{
			return new ConvolutionKernel(this);
		}

		static ConvolutionKernel()
		{
			// A new int array starts all zeros, so setting only the centre leaves a single 1.
			int[,] identity = new int[3, 3];
			identity[1, 1] = 1;
			ConvolutionKernel.Identity = new ConvolutionKernel(identity, 1, 0);
			// Nine ones sum to 9, matching the divisor.
			ConvolutionKernel.BoxBlur = new ConvolutionKernel(new int[,]
			{
				{
					1,
					1,
					1
				},
				{
					1,
					1,
					1
				},
				{
					1,
					1,
					1
				}
			}, 9, 0);
			// Weights sum to 11 minus 8, which is 3, matching the divisor of 3.
			ConvolutionKernel.Sharpen = new ConvolutionKernel(new int[,]
			{
				{
					0,
					-2,
					0
				},
				{
					-2,
					11,
					-2
				},
				{
					0,
					-2,
					0
				}
			}, 3, 0);
			// These weights, like SobelHorizontal's, sum to zero.
			ConvolutionKernel.Laplacian = new ConvolutionKernel(new int[,]
			{
				{
					-1,
					0,
					-1
				},
				{
					0,
					4,
					0
				},
				{
					-1,
					0,
					-1
				}
			}, 1, 127);
			ConvolutionKernel.SobelHorizontal = new ConvolutionKernel(new int[,]
			{
				{
					1,
					1,
					1
				},
				{
					0,
					0,
					0
				},
				{
					-1,
					-1,
					-1
				}
			}, 1, 127);
		}
	}
}
