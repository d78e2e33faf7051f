using System;
using System.Linq;

namespace Autodesk.RevitServer.Enterprise.Common.ClientServer.Helper.ModelStorage
{
    /// <summary>
    /// This class defines the parameters that a particular instance of 
    /// CRCFileStream or CRCFileBlock works with. The type of checksum and the size 
    /// of subsequences under consideration comprise the major parameters.
    /// </summary>
    class CRCParameters
    {
        /// <summary>The maximum number of whole bytes that can be read per buffer.</summary>
        public const ulong RecoverableErrorBurst = 64;

        /// <summary>
        /// The smallest <code>rotationSize</code> allowed before some degenerate edge cases
        /// must be considered. Below this size, padding cannot be effectively appended to
        /// each buffer to ensure that it is evenly distributed.
        /// </summary>
        public const ulong MinimumRotationSize = 65;

        /// <summary>
        /// Defines the bit width of a byte for the purposes of the CRC storage model.
        /// </summary>
        public const ulong WidthOfByte = 8;

        /// <summary>
        /// General constructor.
        /// </summary>
        /// <param name="checksumSize">Size of the checksum in bits.</param>
        /// <param name="divisor">The "kernel" of the CRC divisor (specified as a "naked" polynomial).</param>
        /// <param name="maxSubsequenceLength">The preferred maximum length of a subsequence in bits.</param>
        /// <param name="rotationIncrement">Minimum size increment for buffers in bits.</param>

        public CRCParameters(ulong checksumSize, uint divisor, ulong maxSubsequenceLength, ulong rotationIncrement = 2)
        {
            // WidthOfSizeOfFirstPadding is computed from the rotationIncrement argument, not the
            // property, so the order of these assignments does not matter.
            this.ChecksumSize = checksumSize;
            this.Divisor = divisor;
            this.MaxSubsequenceLength = maxSubsequenceLength;
            this.WidthOfSizeOfFirstPadding = widthOfSizeOfFirstPadding(maxSubsequenceLength, rotationIncrement);
            this.RotationIncrement = rotationIncrement;
            // e.g. the eleven-bit set (11, 1280): the leading bit 1024 is removed, leaving 256, a
            // single bit at position 8, so NonZeroPlace is 9.
            this.NonZeroPlace = findNonZeroPlace(checksumSize, divisor);
        }

        public ulong ChecksumSize { get; private set; }

        public uint Divisor { get; private set; }

        public ulong MaxSubsequenceLength { get; private set; }

        public ulong RotationIncrement { get; private set; }

        /// <summary>
        /// Bit width of the the size of the first subsequence.
        /// </summary>
        public ulong WidthOfSizeOfFirstPadding { get; private set; }

        /// <summary>
        /// == findNonZeroPlace(checksumSize, divisor)...
        /// </summary>
        public ulong NonZeroPlace { get; private set; }

        /// <summary>
        /// Find number of subsequences and nominal subsequence size.
        /// </summary>
        /// <param name="bufferSize">Buffer size to be used for the computation.</param>
        /// <param name="bufferSizeIncludesPaddingAndChecksums">true if BUFFERSIZE actually the nominal size in bits of a buffer.</param>
        public Tuple<ulong, ulong> subsequenceLengthAndRotationSizeForBufferSize(uint bufferSize, bool bufferSizeIncludesPaddingAndChecksums)
        {
            // Item1 × Item2 is at most the buffer size in bits. preChecksumBits treats Item1 as
            // the length of each subsequence, ChecksumSize bits of which are checksum, and Item2
            // as the number of subsequences. Both branches keep Item1 ≤ MaxSubsequenceLength and
            // Item2 ≥ MinimumRotationSize.
            if (bufferSizeIncludesPaddingAndChecksums)
            {
                // This is trickier than the first case because we must must consider
                // padding limitations. This means the worst buffer has the greatest number
                // of padded bits and the fewest non-padded bits.
                ulong bufferSizeInBits = bufferSize * WidthOfByte;
                // e.g. 65536 bytes with the eleven-bit set: 524288 bits / 2047 = 256 subsequences.
                // The rounding below makes this 255, so that the count minus 65 is a multiple of
                // RotationIncrement, giving (2047, 255). The 2303 leftover bits are not used.
                ulong nominalSubsequenceSize = bufferSizeInBits / MaxSubsequenceLength;
                if (nominalSubsequenceSize > MinimumRotationSize)
                {
                    // Uses larger subsequences of fixed size.
                    nominalSubsequenceSize -= (nominalSubsequenceSize - MinimumRotationSize) % RotationIncrement;
                }
                // With fewer than 65 full-length subsequences, the count is pinned at 65 and the
                // length shrinks instead: 5078 bytes (40624 bits) with the eleven-bit set gives
                // (624, 65), leaving 64 bits unused.
                if (nominalSubsequenceSize < MinimumRotationSize)
                {
                    // Uses rotation instead. Introduces redundant whole-byte padding.
                    return Tuple.Create(bufferSizeInBits / MinimumRotationSize, MinimumRotationSize);
                }
                else
                {
                    return Tuple.Create(MaxSubsequenceLength, nominalSubsequenceSize);
                }
            }
            else
            {
                // Using the fact that the size of the buffer is bufferSize*CHAR_BIT, we can
                // solve the equation "bufferSize = (ss-K)*rs + K" for ss, yielding:
                // ss = (bufferSize*CHAR_BIT - K)/rs + K.  We then round to the nearest integral
                // rotationSize and adjust ss accordingly.

                ulong bufferSizeInBits = bufferSize * WidthOfByte + WidthOfSizeOfFirstPadding;

                // Find the numberOfSubsequences assuming a rotationSize of MIN_ROTATION_SIZE
                if (bufferSizeInBits <= MinimumRotationSize * (MaxSubsequenceLength - ChecksumSize))
                {
                    // The data size is widened by the padding-size field. While 65 full-length
                    // subsequences suffice, each is made just long enough: 100 bytes with
                    // nineBitParameters_1 is 807 bits, and ceil(807/65) = 13 plus 9 checksum bits
                    // gives (22, 65), i.e. 179 bytes.
                    ulong numberOfSubsequences = (bufferSizeInBits + MinimumRotationSize - 1) / MinimumRotationSize + ChecksumSize;
                    return Tuple.Create(numberOfSubsequences, MinimumRotationSize);
                }
                else
                {
                    // Otherwise full-length subsequences are used and their count is rounded up.
                    // e.g. 64896 bytes with the eleven-bit set is 519177 bits, which needs
                    // ceil(519177/2036) = 255 subsequences of 2036 data bits.
                    ulong numberOfSubsequences = (bufferSizeInBits + MaxSubsequenceLength - ChecksumSize - 1) / (MaxSubsequenceLength - ChecksumSize);
                    // This branch always has more than 65 subsequences, so the subtraction cannot
                    // wrap. The count ends with count minus 65 a multiple of RotationIncrement,
                    // e.g. 80 becomes 81.
                    ulong rotationSize = (numberOfSubsequences - MinimumRotationSize) % RotationIncrement;
                    if (rotationSize > 0)
                    {
                        numberOfSubsequences += RotationIncrement - rotationSize;
                    }
                    return Tuple.Create(MaxSubsequenceLength, numberOfSubsequences);
                }
            }
        }

        /// <summary>Returns the minimum overhead attainable with this particular checksum.</summary>
        /// <remarks>
        /// This function gives a lower bound on the overhead attainable with the given checksum,
        /// so in practice, there must always exist at least one pair of buffer sizes, A and B
        /// such that A &lt; B, but A.overhead() &gt; B.overhead(). Use minimumBufferSizeForBoundedOverhead()
        /// to find the minimum A for a given B.
        /// <para/>
        /// This function is mostly for informational purposes.
        /// </remarks>
        public double minimumOverhead()
        {
            // e.g. 11/2047 ≈ 0.54% for the eleven-bit set, and 9/511 ≈ 1.76% for
            // nineBitParameters_1.
            return (double)ChecksumSize / (double)MaxSubsequenceLength;
        }

        /// <summary>Returns the minimum buffer size required to achieve the specified maximum overhead.</summary>
        public uint minimumBufferSizeForBoundedOverhead(double overhead)
        {
            // The smallest buffer of 65 subsequences whose length reaches ChecksumSize/overhead
            // bits, rounded up to whole bytes. Eleven-bit bounded by 9/511: ceil(11·511/9) = 625,
            // and 65 × 625 = 40625 bits gives 5079 bytes. overhead must be positive, since zero
            // divides to infinity before the cast.
            return (uint)((MinimumRotationSize * (ulong)Math.Ceiling((double)ChecksumSize / overhead) + WidthOfByte - 1) / WidthOfByte);
        }

        /// <summary>Calculates the greatest common denominator of X and Y using the Euclidean algorithm.</summary>
        private static ulong gcd(ulong x, ulong y)
        {
            ulong c;
            while (y != 0)
            {
                c = x % y; x = y; y = c;
            }
            return x;
        }

        /// <summary>
        /// Calculates the minimum bitwidth of a variable that can encode the first padding size.
        /// This depends on the fact that there is a minimum padding size needed for large buffers
        /// (that use the "rotation" configuration).
        /// </summary>
        private static ulong widthOfSizeOfFirstPadding(ulong maxSubsequenceLength, ulong rotationIncrement)
        {
            // The minimum padding size is the product of the rotation increment and the maximum
            // subsequence length, but no less than MIN_ROTATION_SIZE.
            ulong minimumPaddingSize = rotationIncrement * maxSubsequenceLength;
            if (minimumPaddingSize < MinimumRotationSize)
            {
                minimumPaddingSize = MinimumRotationSize;
            }
            // Convert to bytes.
            ulong widthInBytes = (minimumPaddingSize + WidthOfByte - 1) / WidthOfByte;

            // Compute the ceiling of the log base 2.
            ulong padWidth = 0;
            {
                ulong two_n = 1;
                // Ceiling of log2 of the byte count. Eleven-bit: 2 × 2047 = 4094 bits, 512 bytes,
                // width 9. Two-bit: 4 × 3 = 12 is raised to 65 bits, 9 bytes, width 4.
                while (two_n < widthInBytes)
                {
                    two_n <<= 1;
                    padWidth++;
                }
            }
            return padWidth;
        }

        /// <summary>
        /// Finds the positive (i.e., within x^1 .. x^(CHECKSUM_SIZE-2)) nonzero coefficient of smallest order in the divisor.
        /// Returns zero if the polynomial x^CHECKSUM_SIZE + DIVISOR does not qualify.
        /// </summary>
        private static ulong findNonZeroPlace(ulong checksumSize, uint divisor)
        {
            // Coefficient of x^0 is trivially nonzero. Similarly, the coefficient of (1 << CHECKSUM_SIZE-1),
            // the leading coefficient, is trivially nonzero.
            ulong result = 0;
            // checksumSize is expected between 2 and 32: the shift is on a 32-bit value, and
            // checksumSize − 2 bounds the loop below.
            uint leadingTerm = (uint)1 << (int)(checksumSize - 1);
            if ((divisor & leadingTerm) != 0)
            {
                // Repeat with CRC = DIVISOR - 2^(CHECKSUM_SIZE-1). This operation preserves what we are
                // searching for, but eliminates the 2^(CHECKSUM_SIZE-1) position from consideration.
                divisor &= ~leadingTerm;
                // It must be the only nonzero term or else we will discover a nonzero odd term < x^(CHECKSUM_SIZE-2).
                if ((divisor & (divisor - 1)) == 0)
                {
                    // It is zero or some power of two less than 2^(CHECKSUM_SIZE-2)
                    uint crcCopy = divisor;
                    // Only bits below checksumSize − 2 are examined. A lone bit at or above that,
                    // or no bit at all, leaves the result 0; otherwise the result is the bit index
                    // plus one.
                    for (ulong j = 0; j < checksumSize - 2; ++j)
                    {
                        if ((crcCopy & 1) != 0)
                        {
                            result = j + 1;
                            break;
                        }
                        crcCopy >>= 1;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sets are (checksum bits, divisor, maximum subsequence length[, rotation increment]).
        /// </summary>
        public static CRCParameters thirtyTwoBitParameters = new CRCParameters(32, 0xedb88320, 3005);
        public static CRCParameters elevenBitParameters = new CRCParameters(11, 1280, 2047);
        public static CRCParameters nineBitParameters_1 = new CRCParameters(9, 272, 511);
        public static CRCParameters nineBitParameters_2 = new CRCParameters(9, 264, 511);
        public static CRCParameters eightBitParameters = new CRCParameters(8, 144, 200);
        public static CRCParameters sevenBitParameters_1 = new CRCParameters(7, 96, 127);
        public static CRCParameters sevenBitParameters_2 = new CRCParameters(7, 72, 127);
        public static CRCParameters sevenBitParameters_3 = new CRCParameters(7, 68, 127);
        public static CRCParameters sevenBitParameters_4 = new CRCParameters(7, 65, 127);
        public static CRCParameters sixBitParameters_1 = new CRCParameters(6, 48, 63);
        public static CRCParameters sixBitParameters_2 = new CRCParameters(6, 33, 63);
        public static CRCParameters fiveBitParameters_1 = new CRCParameters(5, 20, 31);
        public static CRCParameters fiveBitParameters_2 = new CRCParameters(5, 18, 31);
        public static CRCParameters fourBitParameters_1 = new CRCParameters(4, 12, 15);
        public static CRCParameters fourBitParameters_2 = new CRCParameters(4, 9, 15);
        public static CRCParameters threeBitParameters_1 = new CRCParameters(3, 5, 7);
        public static CRCParameters threeBitParameters_2 = new CRCParameters(3, 6, 7);
        /// <summary>
        /// The two-bit set uses a rotation increment of 4, so its subsequence counts step 65, 69,
        /// 73 and so on.
        /// </summary>
        public static CRCParameters twoBitParameters = new CRCParameters(2, 3, 3,4);
    }

    /// <summary>
    /// Encapsulates zero or more selectable CRCParameters sets used to optimize small files
    /// while maximizing the error detection/correcting capabilities of larger files.
    /// </summary>
    class CRCStrategy
    {
        /// <summary>
        /// The CRCFileAlgorithmBasic strategy. The smaller the parameter set, the smallest the maximum data size
        /// (the size of a buffer that can be guaranteed to be correctable in the event of an error).
        /// </summary>
        private static CRCParameters[] DefaultStrategyParameters = 
        {
		/* 2^15*/	CRCParameters.elevenBitParameters,
		/* 2^8*/	CRCParameters.nineBitParameters_1,
		/* 2^6.6*/	CRCParameters.sevenBitParameters_1,
		/* 2^5.4*/	CRCParameters.sixBitParameters_1,
		/* 2^4.2*/	CRCParameters.fiveBitParameters_1,
		/* 2^3*/	CRCParameters.fourBitParameters_1,
		/* 2^2*/	CRCParameters.threeBitParameters_1,
		/* *2^0.2*/	CRCParameters.twoBitParameters,
        };

        /// <summary>
        /// Must stay below DefaultStrategyParameters. Static fields initialize in textual order,
        /// and the constructor would otherwise receive a null array.
        /// </summary>
        private static CRCStrategy DefaultStrategy = new CRCStrategy(DefaultStrategyParameters, 65536);

        public static CRCStrategy getRecommendedStrategy(CRCFileAlgorithmVersion version)
        {
            // other strategies may come in the future
            switch (version)
            {
                case CRCFileAlgorithmVersion.CRCFileAlgorithmBasic:
                    return DefaultStrategy;
                // Any version other than CRCFileAlgorithmBasic yields null.
                default:
                    return null;
            }
        }

        /// <summary>
        /// parametersArr must hold at least one set, ordered from the largest checksum to the
        /// smallest. Ceiling i is the largest size still served by set i + 1 or a smaller set, and
        /// the lookups rely on the ceilings descending. With a single set both ceiling arrays are
        /// empty and every size maps to it.
        /// </summary>
        public CRCStrategy(CRCParameters[] parametersArr, uint recommendedBufferSize)
        {
            m_parametersArr = parametersArr;
            RecommendedBufferSize = recommendedBufferSize;
            m_bufferSizeCeilings = new uint[parametersArr.Length - 1];
            m_dataSizeCeilings = new uint[parametersArr.Length - 1];
            // Default eleven-to-nine-bit step: the 5079-byte bound minus one is 5078 bytes, which
            // holds 4979 data bytes under eleven bits. Nine bits need 5174 bytes for that much
            // data, and 5174 bytes hold 5081. So the buffer ceiling is 5174 and the data ceiling
            // is 5081.
            for (uint point = 0; point < parametersArr.Length - 1; point++)
            {
                CRCParameters oldSet = m_parametersArr[point];
                CRCParameters newSet = m_parametersArr[point + 1];

                // find overhead generated by the smaller checksum in smaller buffers
                double newSetMaxOverhead = newSet.minimumOverhead();

                // find minimum buffer size required to bound overhead 
                uint minimumBufferSize = oldSet.minimumBufferSizeForBoundedOverhead(newSetMaxOverhead);

                // there may be more than one buffer size to minimize overhead to the maximum desired, so take the biggest bufferSize and decrement it, 
                // preventing any buffer size only incurring a small overhead.
                uint largestSmallerSizeWithSubMinimalOverhead = minimumBufferSize - 1;

                // find how much data can fit in the next smaller buffer given this 
                uint maxBytesForSmallerSizeWithSubMinimalOverhead = maxDataBytesForBufferSize(oldSet, largestSmallerSizeWithSubMinimalOverhead);

                // find minimum buffer size required to store that amount of data to find the threshold buffer size 
                uint minimumBufferSizeToHandleAdditionalData = sufficientBufferSizeForData(newSet, maxBytesForSmallerSizeWithSubMinimalOverhead);

                // find maximum data size that can be handled by this buffer to find the threshold data size 
                uint maxBytesForSizeOfAdditionalData = maxDataBytesForBufferSize(newSet, minimumBufferSizeToHandleAdditionalData);

                // record threshold data size, above which, the next crc type should be used 
                m_dataSizeCeilings[point] = maxBytesForSizeOfAdditionalData;

                // record threshold buffer size, above which, the next crc type should be used 
                m_bufferSizeCeilings[point] = minimumBufferSizeToHandleAdditionalData;
            }
        }


        // Data members
        private CRCParameters[] m_parametersArr;
        private uint[] m_dataSizeCeilings;
        private uint[] m_bufferSizeCeilings;

        /// <summary>
        /// Gets buffer size recommended for the greatest time and space efficiency
        /// </summary>
        public uint RecommendedBufferSize { get; private set; }

        /// <summary>
        /// Gets first set of parameters suitable to handle a buffer of SIZE.
        /// </summary>
        public CRCParameters getParametersForBufferSize(uint size)
        {
            // Scans from the smallest set upward and stops at the first ceiling not below size.
            // With the default ceilings, anything above 5174 bytes gets the eleven-bit set, and
            // size 0 gets the last set.
            int index = m_bufferSizeCeilings.Length;
            while (index > 0 && m_bufferSizeCeilings[index - 1] < size)
                index--;
            return m_parametersArr[index];
        }

        /// <summary>
        /// Gets first set of parameters suitable to handle a buffer of a certian amount of data.
        /// </summary>
        public CRCParameters getParametersForDataSize(uint size)
        {
            int index = m_dataSizeCeilings.Length;
            while (index > 0 && m_dataSizeCeilings[index - 1] < size)
                index--;
            return m_parametersArr[index];
        }

        /// <summary>
        /// Returns the total number of bits available for data and padding in a buffer of the specified bit size.
        /// </summary>
        public static ulong preChecksumBits(CRCParameters parameters, uint bufferSize)
        {
            Tuple<ulong, ulong> split = parameters.subsequenceLengthAndRotationSizeForBufferSize(bufferSize, true);
            // Keeps the ulong subtraction from wrapping when subsequences are shorter than the
            // checksum. e.g. 65536 bytes with the eleven-bit set gives 255 × 2036 = 519180 bits.
            if (split.Item1 < parameters.ChecksumSize)
            {
                return 0;
            }
            else
            {
                return split.Item2 * (split.Item1 - parameters.ChecksumSize);
            }
        }

        /// <summary>
        /// Returns the maximum data possible to store in a buffer of the specified bit size.
        /// </summary>
        public static ulong maxDataBitsForBufferSize(CRCParameters parameters, uint bufferSize)
        {
            ulong preChecksumSize = preChecksumBits(parameters, bufferSize);
            // The padding-size field comes out of the pre-checksum bits: 519180 − 9 = 519171 bits,
            // i.e. 64896 whole bytes for a 65536-byte buffer.
            if (preChecksumSize <= parameters.WidthOfSizeOfFirstPadding)
            {
                return 0;
            }
            return preChecksumSize - parameters.WidthOfSizeOfFirstPadding;
        }

        /// <summary>
        /// Returns the maximum data possible to store in a buffer of the specified bit size.
        /// </summary>
        public static uint maxDataBytesForBufferSize(CRCParameters parameters, uint bufferSize)
        {
            return (uint)(maxDataBitsForBufferSize(parameters, bufferSize) / CRCParameters.WidthOfByte);
        }

        /// <summary>
        /// Returns the minimum buffer size required to store the specified amount of data.
        /// </summary>
        public static uint sufficientBufferSizeForData(CRCParameters parameters, uint dataSize)
        {
            // e.g. 64896 data bytes with the eleven-bit set gives 2047 × 255 = 521985 bits,
            // rounded up to 65249 bytes.
            Tuple<ulong, ulong> split = parameters.subsequenceLengthAndRotationSizeForBufferSize(dataSize, false);
            uint bufferSize = (uint)((split.Item1 * split.Item2 + CRCParameters.WidthOfByte - 1) / CRCParameters.WidthOfByte);
            return bufferSize;
        }

        /// <summary>
        /// Returns the maximum buffer size that will be used.
        /// </summary>
        public static uint effectiveBufferSize(CRCParameters parameters, uint bufferSize)
        {
            // Shrinks a requested size to the smallest buffer carrying the same data: a 65536-byte
            // request holds 64896 data bytes, which fit in 65249 bytes. 65249 maps back to 64896,
            // so the result is stable.
            uint dataBytes = maxDataBytesForBufferSize(parameters, bufferSize);
            uint effectiveBufferSize = sufficientBufferSizeForData(parameters, dataBytes);
            return effectiveBufferSize;
        }
    }

    /// <summary>
    /// Reads files with checksum data.
    /// </summary>
    class CRCFileStream : System.IO.Stream
    {
        public CRCFileStream(string filePath, System.IO.FileMode fileMode)
        {
            this.m_innerStream = new System.IO.FileStream(filePath, fileMode);
        }

        /// <summary>
        /// The inner stream is owned from here on: Dispose also disposes it.
        /// </summary>
        public CRCFileStream(System.IO.Stream stream)
        {
            this.m_innerStream = stream;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get
            {
                return getLength();
            }
        }

        public override long Position
        {
            get
            {
                return getPosition();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override IAsyncResult BeginRead(byte[] array, int offset, int numBytes, AsyncCallback userCallback, Object stateObject)
        {
            throw new NotSupportedException();
        }

        public override IAsyncResult BeginWrite(byte[] array, int offset, int numBytes, AsyncCallback userCallback, Object stateObject)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(System.IO.Stream destination)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(System.IO.Stream destination, int bufferSize)
        {
            throw new NotSupportedException();
        }

        public System.Threading.Tasks.Task CopyToAsync(System.IO.Stream destination)
        {
            throw new NotSupportedException();
        }

        public override System.Threading.Tasks.Task CopyToAsync(System.IO.Stream destination, int bufferSize, System.Threading.CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Frees the resources associated with this stream, including the inner stream.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.m_innerStream.Dispose();
            }
            base.Dispose(disposing);
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            throw new NotSupportedException();
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            throw new NotSupportedException();
        }

        public override void Flush()
        {
            throw new NotSupportedException();
        }


        public System.Threading.Tasks.Task FlushAsync()
        {
            throw new NotSupportedException();
        }

        public override System.Threading.Tasks.Task FlushAsync(System.Threading.CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            m_readWrite = 0;

            // Until StartChecking allocates m_buffer, reads, Seek, Length and Position all go
            // straight to the inner stream, and checksum bytes come through as data.
            if (m_buffer == null)
            {
                // Stream was not started, so we're just using the underlying stream.
                return m_innerStream.Read(buffer, offset, count);
            }

            // Non-positive counts return 0 instead of throwing.
            if (count <= 0)
            {
                return 0; // E_INVALIDARG;
            }

            // Decoded bytes not yet handed out lie in m_buffer between m_availableBufIdx and
            // m_limitBufIdx.
            int remainingBufferSize = m_limitBufIdx - m_availableBufIdx;
            int read = 0;
            int size = count;
            while (size > 0)
            {
                if (remainingBufferSize >= size)
                {
                    System.Array.Copy(m_buffer, m_availableBufIdx, buffer, offset, size);
                    read += size;
                    m_availableBufIdx += size;
                    return read;
                }

                // If isn't stream starter and size isn't whole multiple of bufferSize and there are still available data, copy all available data into buffer.
                if (remainingBufferSize > 0)
                {
                    System.Array.Copy(m_buffer, m_availableBufIdx, buffer, offset, remainingBufferSize);
                    read += remainingBufferSize;
                    m_availableBufIdx += remainingBufferSize;
                    offset += remainingBufferSize;
                    size -= remainingBufferSize;
                }

                if (size > 0)
                {
                    readBuffer();
                    remainingBufferSize = m_limitBufIdx - m_availableBufIdx;
                    // A refill that yields no data bytes, at end of input or from a buffer with no
                    // data, ends the read with the bytes gathered so far.
                    if (remainingBufferSize <= 0)
                    {
                        break; /*E_EOF*/
                    }
                }
            }

            return read;
        }

        public System.Threading.Tasks.Task<int> ReadAsync(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override System.Threading.Tasks.Task<int> ReadAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public override int ReadByte()
        {
            byte[] buffer = new byte[1];
            if (Read(buffer, 0, 1) == 1)
            {
                return buffer[0];
            }
            return -1; /*E_EOF*/
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            // Seeking is possible only before checking starts, since encoded and decoded offsets
            // differ once it has.
            if (m_buffer == null)
            {
                return m_innerStream.Seek(offset, origin);
            }

            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public System.Threading.Tasks.Task WriteAsync(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override System.Threading.Tasks.Task WriteAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public override void WriteByte(byte value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Starts checking the file's checksum. This function should be called once per stream before any reads. 
        /// Otherwise the checksums in the file are seen simply as data.
        /// </summary>
        public void StartChecking(CRCFileAlgorithmVersion version, uint bufferSize)
        {
            // Call before the first read. Later reads decode one encoded buffer at a time from the
            // inner stream's current position. The Undefined version, or a size too small to carry
            // one data byte, leaves the stream in pass-through mode.
            m_version = version;
            if (m_version == CRCFileAlgorithmVersion.CRCFileAlgorithmUndefined)
            {
                return;
            }

            m_strategy = CRCStrategy.getRecommendedStrategy(m_version);
            if (bufferSize == 0)
            {
                // Zero selects the strategy's recommended size, 65536 bytes for the default
                // strategy.
                bufferSize = m_strategy.RecommendedBufferSize;
            }
            CRCParameters parameters = m_strategy.getParametersForBufferSize(bufferSize);
            if (CRCStrategy.maxDataBitsForBufferSize(parameters, bufferSize) < CRCParameters.WidthOfByte)
            {
                // Not enough bits to store anything in buffer.
                return;
            }

            // Allocates the effective size, e.g. 65249 bytes for 65536. getLength and getPosition
            // treat this length as the full encoded buffer size.
            uint effectiveBufferSize = CRCStrategy.effectiveBufferSize(parameters, bufferSize);
            m_buffer = new byte[effectiveBufferSize];
            m_availableBufIdx = m_limitBufIdx = 0;
        }


        /* Stops the stream from correcting errors. Resets the stream back seeking to 0.*/
        public void Restart()
        {
            // Returns to pass-through mode from the start of the inner stream, which must be
            // seekable.
            m_version = CRCFileAlgorithmVersion.CRCFileAlgorithmUndefined;
            reset();
            m_bufferCount = 0;
            m_innerStream.Seek(0, System.IO.SeekOrigin.Begin);
        }

        private void reset()
        {
            m_buffer = null;
            m_partialBufferSize = 0;
            m_availableBufIdx = m_limitBufIdx = 0;
            m_checksums = null;
            m_checksumBuffer = null;
        }

        // Calculates the length of the underlying stream in terms of unencoded bytes.
        private long getLength()
        {
            long innerLength = m_innerStream.Length;

            // If the stream starter is inactive, length = underlying stream length.
            if (m_buffer == null)
            {
                return innerLength;
            }

            // Otherwise, the length is found by calculating the number of complete buffers and 
            // partial buffers and calculating the number of usable bytes in each type.
            uint fullBufferInputSize = (uint)m_buffer.Length;
            CRCParameters fullBufferParameters = m_strategy.getParametersForBufferSize(fullBufferInputSize);
            // Counts every full buffer at its capacity, derived from sizes alone: an inner length
            // of 130498 with 65249-byte buffers gives 2 × 64896 = 129792.
            long resultLenth = CRCStrategy.maxDataBytesForBufferSize(fullBufferParameters, fullBufferInputSize) * (innerLength / fullBufferInputSize);

            // A trailing partial buffer uses the parameters for its own size, just as readBuffer
            // does.
            long partialBufferInputSize = (innerLength % fullBufferInputSize);
            if (partialBufferInputSize > 0)
            {
                CRCParameters partialBufferParameters = m_strategy.getParametersForBufferSize((uint)partialBufferInputSize);
                resultLenth += CRCStrategy.maxDataBytesForBufferSize(partialBufferParameters, (uint)partialBufferInputSize);
            }
            return resultLenth;
        }

        /// <summary>
        /// Returns the position in the stream. Streams without the stream starter return the inner stream's position.
        /// </summary>
        private long getPosition()
        {
            if (m_buffer == null)
            {
                return m_innerStream.Position;
            }

            ulong bufferCount = m_bufferCount + (ulong)(m_readWrite == 1 ? 1 : 0);
            if (bufferCount == 0)
            {
                return 0; // Handle beginning or end.
            }

            // From this point, the amount of data read so far in buffers is bufferCount - 1. The number of unencoded bytes is
            // (the number of buffers read so far)*(the number of unencoded bytes per buffer).
            uint fullBufferInputSize = (uint)m_buffer.Length;
            CRCParameters fullBufferParameters = m_strategy.getParametersForBufferSize(fullBufferInputSize);
            // e.g. three buffers read, with 100 bytes consumed from the third: 2 × 64896 + 100 =
            // 129892.
            ulong dataReadSize = (bufferCount - 1) * CRCStrategy.maxDataBytesForBufferSize(fullBufferParameters, fullBufferInputSize);
            return (long)dataReadSize + m_availableBufIdx;
        }
        
        /// <summary>
        /// Extracts an unsigned value of a certian width from an array, starting at a bit position.
        /// </summary>
        private uint extractUnsigned(Byte[] buffer, ulong width, ulong bitPosition)
        {
            // Bits are taken least significant first within a byte, and bytes in ascending order.
            // width must be below 32 for the mask to work. e.g. width 9 at bit 12: byte 1 shifted
            // right 4 gives bits 0–3, byte 2 shifted left 4 gives bits 4–11, then the result is
            // masked to 9 bits.
            uint operand = 0;
            if (width > 0)
            {
                // Shift the first byte of the value down to the bottommost bit.
                int byteNumber = (int)(bitPosition / CRCParameters.WidthOfByte);
                ulong bitOffset = bitPosition % CRCParameters.WidthOfByte;
                operand = (uint)(buffer[byteNumber] >> (int)bitOffset);

                // Copy the higher bits (which are masked out later).
                for (ulong j = (CRCParameters.WidthOfByte - bitOffset); j < width; j += CRCParameters.WidthOfByte)
                {
                    byteNumber++;
                    operand |= (uint)buffer[byteNumber] << (int)j;
                }

                // Mask out the extraneous high-order bits.
                operand &= (uint)((1 << (int)width) - 1);
            }
            return operand;
        }

        /// <summary>
        /// Reads a buffer into m_buffer (all or some buffers).
        /// </summary>
        private void readBuffer()
        {
            // Each inner Read is decoded as one encoded buffer. A shorter read, as at end of file,
            // is decoded with the parameters for its own length.
            int readCount = m_innerStream.Read(m_buffer, 0, m_buffer.Length);
            uint innerBufferSize = 0; // Size in bytes of the data in m_buffer available for reading.
            
            if (readCount > 0)
            {
                m_partialBufferSize = (uint)readCount;
                CRCParameters parameters = m_strategy.getParametersForBufferSize(m_partialBufferSize);

                checkAndRepair(parameters, m_buffer, m_partialBufferSize, out m_checksums, out m_checksumBuffer);

                // The buffer now contains the data intermixed with padding and checksums. We now inspect the amount 
                // of padding used, which is encoded at the beginning of the buffer.
                ulong preChecksumBits = CRCStrategy.preChecksumBits(parameters, m_partialBufferSize);
                ulong widthOfSizeOfFirstPadding = parameters.WidthOfSizeOfFirstPadding;
                // Layout: data from byte 0, then padding, then the padding-size field, which ends
                // where the checksums begin. The field gives the padding in whole bytes.
                uint firstPaddingSize = (preChecksumBits < widthOfSizeOfFirstPadding) ? 0 : extractUnsigned(m_buffer, widthOfSizeOfFirstPadding, preChecksumBits - widthOfSizeOfFirstPadding);
                ulong dataBits = preChecksumBits - widthOfSizeOfFirstPadding - firstPaddingSize * CRCParameters.WidthOfByte;
                // A padding size larger than the room left makes the ulong subtraction wrap, and
                // this test catches it.
                if (dataBits > preChecksumBits)
                {
                    // An unusable buffer exists in file.
                    throw new System.IO.EndOfStreamException();
                }
                innerBufferSize = (uint)(dataBits / CRCParameters.WidthOfByte); // If dataBits < 8, innerBufferSize = 0.
                
                m_bufferCount++;
                m_availableBufIdx = 0;
                // Decoded data always starts at byte 0 of m_buffer.
                m_limitBufIdx = m_availableBufIdx + (int)innerBufferSize;
            }
        }

        /// <summary>
        /// Hook for detecting and correcting errors in the buffer; currently yields no checksums.
        /// </summary>
        private void checkAndRepair(CRCParameters parameters, Byte[] buffer, uint bufferSize, out uint[] checksums, out Byte[] checksumBuffer)
        {
            checksums = null;
            checksumBuffer = null;
        }

        /// <summary>
        /// Stream that wraps an underlying binary stream with partial CRC checksum data for error detection and limited correction.
        /// </summary>
        private System.IO.Stream m_innerStream;

        // version (enum) + other fields = state
        private CRCFileAlgorithmVersion m_version;

        // These fields comprise the state and calculated checksums of one data buffer.
        private CRCStrategy m_strategy;
        private Byte[] m_buffer;
        private int m_availableBufIdx;
        private int m_limitBufIdx;
        private uint m_partialBufferSize;
        private ulong m_bufferCount;
        private uint[] m_checksums;
        private Byte[] m_checksumBuffer;
        private int m_readWrite = -1; // -1, 0, or 1

    }
}
