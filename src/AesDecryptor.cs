/*
 * Decrypts data with AES in CBC mode using lookup tables built in managed code, and exposes this
 * through the SymmetricAlgorithm API while refusing to encrypt. A static constructor builds the
 * S-box, its inverse, the round constants and four GF(2^8) multiply tables once, from the field
 * arithmetic below. CreateDecryptor checks the mode and hands key, IV and padding to a
 * CbcDecryptTransform, which expands the key and then decrypts blocks in order, chaining each
 * result with the previous ciphertext block. When padding is in use, the transform holds back the
 * latest block until TransformFinalBlock, so the padding can be removed from the true last block.
 */
using System;
using System.Security.Cryptography;

namespace MelveVo.Plugin.Payments.RedsysPayment;

/// <summary>
/// Managed AES decryption implementation
/// </summary>
internal sealed class AesDecryptor : SymmetricAlgorithm
{
    private static readonly byte[] SBox;
    private static readonly byte[] InverseSBox;
    private static readonly byte[] RoundConstants;
    private static readonly byte[] Multiply9;
    private static readonly byte[] Multiply11;
    private static readonly byte[] Multiply13;
    private static readonly byte[] Multiply14;

    /// <summary>
    /// Initializes a new instance of the <see cref="AesDecryptor"/> class
    /// </summary>
    public AesDecryptor()
    {
        // Accepts 128-, 192- and 256-bit keys in 64-bit steps, allows only a 128-bit block, and
        // defaults to a 256-bit key, CBC mode and PKCS7 padding.
        LegalKeySizesValue = new KeySizes[1]
        {
            new KeySizes(128, 256, 64)
        };
        BlockSizeValue = 128;
        KeySizeValue = 256;
        LegalBlockSizesValue = new KeySizes[1]
        {
            new KeySizes(128, 128, 0)
        };
        ModeValue = CipherMode.CBC;
        PaddingValue = PaddingMode.PKCS7;
        FeedbackSizeValue = 128;
    }

    /// <summary>
    /// Create a decryptor
    /// </summary>
    /// <param name="key">
    /// The key
    /// </param>
    /// <param name="iv">
    /// The initialization vector
    /// </param>
    /// <returns>
    /// The <see cref="ICryptoTransform"/>.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// key or iv is null.
    /// </exception>
    /// <exception cref="CryptographicException">
    /// Only CBC mode is supported.
    /// </exception>
    public override ICryptoTransform CreateDecryptor(
        byte[] key,
        byte[] iv)
    {
        if (key == null)
        {
            throw new ArgumentNullException("key");
        }

        if (iv == null)
        {
            throw new ArgumentNullException("iv");
        }

        // Only ModeValue is checked here, so a caller that sets Mode to anything other than CBC
        // gets a CryptographicException rather than a wrong transform.
        if (ModeValue != CipherMode.CBC)
        {
            throw new CryptographicException("Only CBC mode is supported.");
        }

        return new CbcDecryptTransform(key, iv, PaddingValue);
    }

    /// <summary>
    /// Create an encryptor
    /// </summary>
    /// <param name="key">
    /// The key
    /// </param>
    /// <param name="iv">
    /// The initialization vector
    /// </param>
    /// <returns>
    /// The <see cref="ICryptoTransform"/>.
    /// </returns>
    /// <exception cref="NotSupportedException">
    /// ManagedAes decrypts only.
    /// </exception>
    public override ICryptoTransform CreateEncryptor(
        byte[] key,
        byte[] iv)
    {
        // Throws for every argument, so this class can only decrypt.
        throw new NotSupportedException("ManagedAes decrypts only.");
    }

    /// <summary>
    /// Generate IV
    /// </summary>
    public override void GenerateIV()
    {
        IVValue = GenerateRandomBytes(16);
    }

    /// <summary>
    /// Generate key
    /// </summary>
    public override void GenerateKey()
    {
        // With the default KeySizeValue of 256 this yields a 32-byte key.
        KeyValue = GenerateRandomBytes(KeySizeValue / 8);
    }

    private static byte[] GenerateRandomBytes(int length)
    {
        byte[] array = new byte[length];
        RandomNumberGenerator.Fill(array);
        return array;
    }

    /// <summary>
    /// Requires the table to be a permutation of 0..255; each output slot is written once, so that
    /// table[i] maps back to i.
    /// </summary>
    private static byte[] InvertTable(byte[] table)
    {
        byte[] array = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            array[table[i]] = (byte)i;
        }

        return array;
    }

    /// <summary>
    /// Each entry is the field inverse of i put through the AES affine transform: the byte XORed
    /// with its rotations by 1 to 4 bits, then with 0x63. For example, i = 0 has inverse 0, so
    /// SBox[0] = 0x63.
    /// </summary>
    private static byte[] BuildSBox()
    {
        byte[] array = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            byte b = GfInverse((byte)i);
            int num = b;
            // The shifts run on an int, so bits above bit 7 can appear, but the final (byte) cast
            // drops them and leaves the rotated low byte.
            num ^= b << 1 | b >> 7;
            num ^= b << 2 | b >> 6;
            num ^= b << 3 | b >> 5;
            num ^= b << 4 | b >> 4;
            num ^= 99;
            array[i] = (byte)num;
        }

        return array;
    }

    /// <summary>
    /// Tries every nonzero byte until the product is 1; zero has no inverse and maps to 0, as the
    /// S-box needs.
    /// </summary>
    private static byte GfInverse(byte value)
    {
        if (value == 0)
        {
            return 0;
        }

        for (var i = 1; i < 256; i++)
        {
            if (GfMultiply(value, (byte)i) == 1)
            {
                return (byte)i;
            }
        }

        return 0;
    }

    /// <summary>
    /// Doubling in the field gives 01, 02, 04 … 80, then 1B and 36 once the reduction applies; ten
    /// values cover every index ExpandKey uses for all three key sizes.
    /// </summary>
    private static byte[] BuildRoundConstants()
    {
        byte[] array = new byte[10];
        var b = (byte)1;
        for (var i = 0; i < array.Length; ++i)
        {
            array[i] = b;
            b = GfMultiply(b, 2);
        }

        return array;
    }

    private static byte[] BuildMultiplyTable(byte factor)
    {
        byte[] array = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            array[i] = GfMultiply((byte)i, factor);
        }

        return array;
    }

    /// <summary>
    /// Shift-and-add multiplication: for each set bit of a, XOR in the current b, then double b,
    /// reducing by 0x1B (x^8 + x^4 + x^3 + x + 1) whenever bit 7 shifts out.
    /// </summary>
    private static byte GfMultiply(byte a, byte b)
    {
        var a2 = a;
        var b2 = b;
        var num = 0;
        while (a2 != 0)
        {
            if ((a2 & 1) != 0)
            {
                num ^= b2;
            }

            var flag = (b2 & 0x80) != 0;
            b2 = (byte)(b2 << 1 & 0xFF);
            if (flag)
            {
                b2 ^= 27;
            }

            a2 >>= 1;
        }

        return (byte)num;
    }

    /// <summary>
    /// InverseSBox must be built after SBox, since it is computed from it; all tables are ready
    /// before any transform uses them.
    /// </summary>
    static AesDecryptor()
    {
        SBox = BuildSBox();
        InverseSBox = InvertTable(SBox);
        RoundConstants = BuildRoundConstants();
        Multiply9 = BuildMultiplyTable(9);
        Multiply11 = BuildMultiplyTable(11);
        Multiply13 = BuildMultiplyTable(13);
        Multiply14 = BuildMultiplyTable(14);
    }

    private sealed class CbcDecryptTransform : ICryptoTransform, IDisposable
    {
        private readonly byte[] roundKeys;

        private readonly int rounds;

        private readonly PaddingMode padding;

        /// <summary>
        /// True while heldBlock holds ciphertext that has not yet been decrypted; this is only used
        /// when padding applies.
        /// </summary>
        private bool hasHeldBlock;

        /// <summary>
        /// Starts as the IV and is then replaced by each ciphertext block once that block has been
        /// decrypted, giving the C(i-1) that CBC XORs in.
        /// </summary>
        private readonly byte[] previousCipherBlock = new byte[16];

        private readonly byte[] cipherBlock = new byte[16];

        private readonly byte[] workBlock = new byte[16];

        private readonly byte[] heldBlock = new byte[16];

        public CbcDecryptTransform(byte[] key, byte[] iv, PaddingMode padding)
        {
            if (key.Length != 16 && key.Length != 24 && key.Length != 32)
            {
                throw new CryptographicException("Invalid key size.");
            }

            if (iv.Length != 16)
            {
                throw new CryptographicException("Invalid initialization vector size.");
            }

            this.padding = padding;
            // The key length in 32-bit words (4, 6 or 8) gives 10, 12 or 14 rounds.
            int num = key.Length / 4;
            rounds = num + 6;
            roundKeys = ExpandKey(key, this.rounds);
            Buffer.BlockCopy(iv, 0, previousCipherBlock, 0, 16);
        }

        /// <summary>
        /// Chaining and held-block state carry over between calls, so a new transform is needed for
        /// each message.
        /// </summary>
        public bool CanReuseTransform => false;

        public bool CanTransformMultipleBlocks => true;

        public int InputBlockSize => 16;

        public int OutputBlockSize => 16;

        /// <summary>
        /// Wipes the expanded key and the chaining block.
        /// </summary>
        public void Dispose()
        {
            Array.Clear(roundKeys, 0, roundKeys.Length);
            Array.Clear(previousCipherBlock, 0, previousCipherBlock.Length);
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            if (inputCount % 16 != 0)
            {
                throw new CryptographicException("Input length is not a whole number of blocks.");
            }

            if (inputCount == 0)
            {
                return 0;
            }

            // With no padding to strip, every block can be written out at once.
            if (!UsesPadding)
            {
                return DecryptBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
            }

            var result = 0;
            // The held block comes before the new input in the ciphertext stream, so it must be
            // decrypted first to keep the CBC chain in order.
            if (hasHeldBlock)
            {
                result += DecryptBlocks(heldBlock, 0, 16, outputBuffer, outputOffset);
            }

            // For example, with 48 input bytes and nothing held, 32 bytes are decrypted and
            // returned and the last 16 are held; a later 16-byte call first outputs the held block
            // and then holds the new one.
            result += DecryptBlocks(inputBuffer, inputOffset, inputCount - 16, outputBuffer, outputOffset + result);
            Buffer.BlockCopy(inputBuffer, inputOffset + inputCount - 16, heldBlock, 0, 16);
            hasHeldBlock = true;
            return result;
        }

        public byte[] TransformFinalBlock(
            byte[] inputBuffer,
            int inputOffset,
            int inputCount)
        {
            // A block still held from TransformBlock is put in front of the final input.
            var num = UsesPadding && hasHeldBlock
                ? 16
                : 0;
            var num2 = num + inputCount;
            if (num2 == 0)
            {
                return new byte[0];
            }

            byte[] array = new byte[num2];
            var num3 = 0;
            if (num != 0)
            {
                num3 += DecryptBlocks(heldBlock, 0, 16, array, 0);
                hasHeldBlock = false;
            }

            if (inputCount != 0)
            {
                // DecryptBlocks throws if the final input is not a whole number of blocks.
                DecryptBlocks(inputBuffer, inputOffset, inputCount, array, num3);
            }

            if (!UsesPadding)
            {
                return array;
            }

            // The last plaintext byte gives the number of padding bytes; for 32 decrypted bytes
            // ending in 05, 27 bytes are returned. Values of 0, above 16, or longer than the data
            // are rejected.
            var num4 = array[array.Length - 1];
            if (num4 <= 0 || num4 > 16 || num4 > array.Length)
            {
                throw new CryptographicException("Invalid padding.");
            }

            byte[] array2 = new byte[array.Length - num4];
            Buffer.BlockCopy(array, 0, array2, 0, array2.Length);
            return array2;
        }

        /// <summary>
        /// Zeros and None return the plaintext as decrypted, while every other mode has its length
        /// taken from the last byte.
        /// </summary>
        private bool UsesPadding => padding != PaddingMode.None && padding != PaddingMode.Zeros;

        private int DecryptBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            if (count % 16 != 0)
            {
                throw new CryptographicException("Input length is not a whole number of blocks.");
            }

            var result = 0;
            for (var i = 0; i < count; i += 16)
            {
                // The ciphertext is copied aside before any output is written, so the chaining
                // value stays correct even when the output overwrites the input at the same
                // position.
                Buffer.BlockCopy(input, inputOffset + i, cipherBlock, 0, 16);
                Buffer.BlockCopy(cipherBlock, 0, workBlock, 0, 16);
                DecryptBlock(workBlock);
                for (var j = 0; j < 16; j++)
                {
                    output[outputOffset + result + j] = (byte)(workBlock[j] ^ previousCipherBlock[j]);
                }

                Buffer.BlockCopy(cipherBlock, 0, previousCipherBlock, 0, 16);
                result += 16;
            }

            return result;
        }

        /// <summary>
        /// Produces 4*(rounds+1) words. A 16-byte key gives 44 words (176 bytes) and a 32-byte key
        /// gives 60 words (240 bytes); each new word is the word Nk back XORed with the transformed
        /// previous word.
        /// </summary>
        private static byte[] ExpandKey(byte[] key, int rounds)
        {
            var num = key.Length / 4;
            var num2 = 4 * (rounds + 1);
            byte[] array = new byte[num2 * 4];
            Buffer.BlockCopy(key, 0, array, 0, key.Length);
            byte[] array2 = new byte[4];
            for (var i = num; i < num2; i++)
            {
                Buffer.BlockCopy(array, (i - 1) * 4, array2, 0, 4);
                // At the start of each key-length group, the word is rotated left one byte,
                // substituted, and XORed with the next round constant.
                if (i % num == 0)
                {
                    var b2 = array2[0];
                    array2[0] = SBox[array2[1]];
                    array2[1] = SBox[array2[2]];
                    array2[2] = SBox[array2[3]];
                    array2[3] = SBox[b2];
                    array2[0] ^= RoundConstants[i / num - 1];
                }

                // Only 256-bit keys (Nk = 8) add this extra substitution in the middle of each
                // group.
                if (num > 6 && i % num == 4)
                {
                    for (var j = 0; j < 4; j++)
                    {
                        array2[j] = SBox[array2[j]];
                    }
                }

                for (var k = 0; k < 4; k++)
                {
                    array[i * 4 + k] = (byte)(array[(i - num) * 4 + k] ^ array2[k]);
                }
            }

            return array;
        }

        /// <summary>
        /// Applies the round keys in reverse, last round first; the final round skips
        /// InvMixColumns, matching the last encryption round, which has no MixColumns.
        /// </summary>
        private void DecryptBlock(byte[] state)
        {
            AddRoundKey(state, rounds);
            for (var num = rounds - 1; num >= 1; num--)
            {
                InvShiftRows(state);
                InvSubBytes(state);
                AddRoundKey(state, num);
                InvMixColumns(state);
            }

            InvShiftRows(state);
            InvSubBytes(state);
            AddRoundKey(state, 0);
        }

        /// <summary>
        /// Each round key is 16 consecutive bytes of the expanded key, starting at round * 16.
        /// </summary>
        private void AddRoundKey(byte[] state, int round)
        {
            var num = round * 16;
            for (var i = 0; i < 16; i++)
            {
                state[i] ^= roundKeys[num + i];
            }
        }

        private static void InvSubBytes(byte[] state)
        {
            for (var i = 0; i < 16; i++)
            {
                state[i] = InverseSBox[state[i]];
            }
        }

        /// <summary>
        /// The state is stored column by column (index = column*4 + row): row 1 moves right by one
        /// column, row 2 by two, and row 3 by three.
        /// </summary>
        private static void InvShiftRows(byte[] state)
        {
            var b = state[13];
            state[13] = state[9];
            state[9] = state[5];
            state[5] = state[1];
            state[1] = b;
            b = state[2];
            state[2] = state[10];
            state[10] = b;
            b = state[6];
            state[6] = state[14];
            state[14] = b;
            b = state[3];
            state[3] = state[7];
            state[7] = state[11];
            state[11] = state[15];
            state[15] = b;
        }

        /// <summary>
        /// Multiplies each column by the inverse MixColumns matrix (0E 0B 0D 09, rotated per row);
        /// the four inputs are read first, so the order of the writes does not matter.
        /// </summary>
        private static void InvMixColumns(byte[] state)
        {
            for (var i = 0; i < 4; i++)
            {
                var num = i * 4;
                var b = state[num];
                var b2 = state[num + 1];
                var b3 = state[num + 2];
                var b4 = state[num + 3];
                state[num + 3] = (byte)(Multiply11[b] ^ Multiply13[b2] ^ Multiply9[b3] ^ Multiply14[b4]);
                state[num] = (byte)(Multiply14[b] ^ Multiply11[b2] ^ Multiply13[b3] ^ Multiply9[b4]);
                state[num + 1] = (byte)(Multiply9[b] ^ Multiply14[b2] ^ Multiply11[b3] ^ Multiply13[b4]);
                state[num + 2] = (byte)(Multiply13[b] ^ Multiply9[b2] ^ Multiply14[b3] ^ Multiply11[b4]);
            }
        }
    }
}
