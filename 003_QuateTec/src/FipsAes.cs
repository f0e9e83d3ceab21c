/*
 * Holds the AES pieces for key objects, key generation, mode descriptors, cipher creation and a
 * self test. An AesKey hands out AesCipherService instances through a delegate. Each service
 * checks the key against the requested algorithm and then asks AesCipherProvider, or for ha.hb
 * parameters the ha.hd provider, for a cipher. Each cipher engine is built from
 * AesParameterProvider.CreateParameters, which pairs a new gs with AesSelfTest through Errors.apu.
 * The static hv instances act as algorithm identities and are compared by reference throughout.
 */
using System;

	internal class FipsAes
	{
		/// <summary>
		/// All four identities are separate objects built from the same "AES" text, so reference
		/// comparisons can tell them apart even though their text is the same.
		/// </summary>
		internal static readonly hv DefaultAlgorithm = new hv("AES");
		internal static readonly hv Aes128 = new hv("AES");
		internal static readonly hv Aes192 = new hv("AES");
		internal static readonly hv Aes256 = new hv("AES");
		internal static readonly FipsAes.AesKeySpec Key128Spec = new FipsAes.AesKeySpec(128);
		internal static readonly FipsAes.AesKeySpec Key192Spec = new FipsAes.AesKeySpec(192);
		internal static readonly FipsAes.AesKeySpec Key256Spec = new FipsAes.AesKeySpec(256);
		/// <summary>
		/// Both CFB descriptors wrap DefaultAlgorithm and carry no IV until one is attached through
		/// CreateWithIv.
		/// </summary>
		internal static readonly FipsAes.AesBlockMode Cfb8Mode = new FipsAes.AesBlockMode(new hv(DefaultAlgorithm, Org.BouncyCastle.Fips.Crypto.AlgorithmMode.CFB8));
		internal static readonly FipsAes.AesBlockMode Cfb128Mode = new FipsAes.AesBlockMode(new hv(DefaultAlgorithm, Org.BouncyCastle.Fips.Crypto.AlgorithmMode.CFB128));
		internal static readonly en<gb> DefaultParameters;

		/// <summary>
		/// DefaultParameters gets a provider with a null key, so its CreateParameters never calls
		/// the key-setup step.
		/// </summary>
		static FipsAes()
		{
			FipsAes.AesParameterProvider provider = new FipsAes.AesParameterProvider(null);
			// This runs CreateParameters once with dl.None while the type initialises, and the
			// return value is not stored.
			provider.CreateParameters(dl.None);
			DefaultParameters = provider;
		}

		/// <summary>
		/// Only lengths of 16, 24 and 32 bytes (128, 192 and 256 bits) pass; a 20-byte key, for
		/// example, throws ArgumentException.
		/// </summary>
		private static void CheckKeySize(byte[] key)
		{
			int keyLength = key.Length;
			switch (keyLength)
			{
				case 16:
				case 24:
				case 32:

					break;

				default:

					throw new System.ArgumentException("unknown key size");
			}
		}

		private static void CheckKeyAlgorithm(CipherEngine keyAlgorithm, byte[] key, CipherEngine requested)
		{
			// A 24-byte key gives 24 * 8 = 192 bits and passes; 20 bytes gives 160 bits and throws
			// ev.
			int keyBits = key.Length * 8;

			if (keyBits != 128 && keyBits != 192 && keyBits != 256)
			{
				throw new ev("AES key must be of length 128, 192, or 256");
			}

			// The algorithm is matched by reference identity, either to one of the four static AES
			// identities or to the caller's requested object; an equal but separate object is
			// rejected.
			if (((object)keyAlgorithm == (object)FipsAes.DefaultAlgorithm) || ((object)keyAlgorithm == (object)FipsAes.Aes128) || ((object)keyAlgorithm == (object)FipsAes.Aes192) || ((object)keyAlgorithm == (object)FipsAes.Aes256) || ((object)keyAlgorithm == (object)requested))
			{
			}
			else
			{
				throw new ev("FIPS Key not for specified algorithm");
			}
		}

		internal class AesKey : SecretKeyParameter, eb<CipherTransform>, ea<CipherTransform>
		{
			/// <summary>
			/// The base constructor receives the key before the length check runs, so a bad length
			/// still throws, but only after the base has seen it.
			/// </summary>
			public AesKey(byte[] key) : base((CipherEngine)FipsAes.DefaultAlgorithm, key)
			{
				FipsAes.CheckKeySize(key);
			}

			public AesKey(hv algorithm, byte[] key) : base((CipherEngine)algorithm, key)
			{
				// The exact length is enforced only when the algorithm is one of these instances;
				// for DefaultAlgorithm or any other hv, only CheckKeySize applies. For example,
				// Aes192 with a 16-byte key throws "Key must be 192 bits long".
				if ((object)algorithm == (object)FipsAes.Aes128)
				{
					if (key.Length != 16)
					{
						throw new System.ArgumentException("Key must be 128 bits long");
					}
				}
				if ((object)algorithm == (object)FipsAes.Aes192)
				{
					if (key.Length != 24)
					{
						throw new System.ArgumentException("Key must be 192 bits long");
					}
				}

				if ((object)algorithm == (object)FipsAes.Aes256)
				{
					if (key.Length != 32)
					{
						throw new System.ArgumentException("Key must be 256 bits long");
					}
				}

				FipsAes.CheckKeySize(key);
			}

			public AesKey(CipherProcessor<hv> parameters, byte[] key) : base((CipherProcessor<CipherEngine>)parameters, key)
			{
				FipsAes.CheckKeySize(key);
			}

			System.Func<IKeyMaterial, CipherTransform> ea<CipherTransform>.__n0d2fa1fce1ddc13bf0972bf2(ck context)
			{
				// The delegate ignores the key material it is given and always builds a service
				// over this key.
				return new System.Func<IKeyMaterial, CipherTransform>(this.CreateService);
			}

			private CipherTransform CreateService(IKeyMaterial material)
			{
				return new FipsAes.AesCipherService(this);
			}
		}

		internal class AesKeySpec : SizedHolder<hv>, ed<FipsAes.AesKeyFactory>, ec<FipsAes.AesKeyFactory>
		{
			/// <summary>
			/// The key size is stored with DefaultAlgorithm, so the 128, 192 and 256 specs differ
			/// only in their size.
			/// </summary>
			internal AesKeySpec(int keySize) : base(FipsAes.DefaultAlgorithm, keySize)
			{
			}

			System.Func<CipherProcessor<CipherEngine>, RandomSource, FipsAes.AesKeyFactory> ec<FipsAes.AesKeyFactory>.__nc10cce5b217fbca7804f2a6d(ck context)
			{
				// The factory delegate is created on first use and kept in a static field. If two
				// threads race, each may build one, but both bind to the same method.
				return FipsAes.AesKeySpec.DelegateCache.cachedFactory ?? (FipsAes.AesKeySpec.DelegateCache.cachedFactory = new System.Func<CipherProcessor<CipherEngine>, RandomSource, FipsAes.AesKeyFactory>(FipsAes.AesKeySpec.DelegateCache.Instance.CreateKeyFactory));
			}

			[Serializable]
			internal sealed class DelegateCache
			{
				public static System.Func<CipherProcessor<CipherEngine>, RandomSource, FipsAes.AesKeyFactory> cachedFactory;
				public static readonly FipsAes.AesKeySpec.DelegateCache Instance = new FipsAes.AesKeySpec.DelegateCache();

				internal FipsAes.AesKeyFactory CreateKeyFactory(CipherProcessor<CipherEngine> parameters, RandomSource random)
				{
					// The 'as' cast yields null when parameters is not an AesKeySpec, and the
					// AesKeyFactory constructor then reads spec.BlockSize from it.
					return new FipsAes.AesKeyFactory((object)parameters as FipsAes.AesKeySpec, random);
				}
			}
		}

		internal class AesKeyFactory : fb<FipsAes.AesKey>
		{
			private readonly hv algorithm;
			private readonly int keySize;
			private readonly RandomSource random;

			/// <summary>
			/// This passes the spec's BlockSize value through as the key size in bits, such as 256
			/// for Key256Spec.
			/// </summary>
			internal AesKeyFactory(FipsAes.AesKeySpec spec, RandomSource random) : this(FipsAes.DefaultAlgorithm, spec.BlockSize, random)
			{
			}

			internal AesKeyFactory(hz parameters, int keySize, RandomSource random) : this(parameters.boo, keySize, random)
			{
			}

			private AesKeyFactory(hv algorithm, int keySize, RandomSource random)
			{
				// The random source, size and algorithm are passed to ir.bge only when
				// CryptoHelper.ane() returns true.
				if (CryptoHelper.ane())
				{
					ir.bge(random, keySize, algorithm);
				}

				this.algorithm = algorithm;
				this.keySize = keySize;
				this.random = random;
			}

			/// <summary>
			/// Each call generates fresh key bytes of keySize from the stored random source. The
			/// bytes are wrapped with the one-argument AesKey constructor, so the result carries
			/// DefaultAlgorithm and passes through CheckKeySize.
			/// </summary>
			public FipsAes.AesKey CreateKey()
			{
				ga generator = new ga();
				generator.atc(new gg(random, keySize));
				return new FipsAes.AesKey(generator.atd());
			}
		}

		internal class AesAlgorithm : ParameterHolder<hv>
		{
			internal AesAlgorithm(hv algorithm) : base(algorithm)
			{
			}
		}

		internal class AesBlockMode : IvHolderCipher<FipsAes.AesBlockMode, hv>
		{
			internal AesBlockMode(hv algorithm) : this(algorithm, (byte[])null)
			{
			}

			/// <summary>
			/// This fixes the IV holder's length argument at 16, which is the AES block size in
			/// bytes.
			/// </summary>
			private AesBlockMode(hv algorithm, byte[] iv) : base(algorithm, 16, iv)
			{
			}

			internal override FipsAes.AesBlockMode CreateWithIv(hv algorithm, byte[] iv)
			{
				return new FipsAes.AesBlockMode(algorithm, iv);
			}
		}

		internal class AesFeedbackMode : SizedCipher<FipsAes.AesFeedbackMode, hv>
		{
			internal AesFeedbackMode(hv algorithm, int size) : base(algorithm, size)
			{
			}

			internal override FipsAes.AesFeedbackMode CreateSized(hv algorithm, int size)
			{
				return new FipsAes.AesFeedbackMode(algorithm, size);
			}
		}

		internal class AesCfbMode : IvCipher<FipsAes.AesCfbMode, hv>
		{
			internal AesCfbMode(hv algorithm, int size) : this(algorithm, size, (byte[])null)
			{
			}

			private AesCfbMode(hv algorithm, int size, byte[] iv) : base(algorithm, size, 16, iv)
			{
			}

			public override FipsAes.AesCfbMode CreateRandom(RandomSource random)
			{
				// A random IV of 16 bytes is generated, while Target and Size are kept from this
				// instance.
				return new FipsAes.AesCfbMode(Target, Size, GenerateRandomBytes(16, random));
			}

			public override FipsAes.AesCfbMode CreateRandomSized(RandomSource random, int ivLength)
			{
				// The IV length comes from the caller instead of being fixed at 16.
				return new FipsAes.AesCfbMode(Target, Size, GenerateRandomBytes(ivLength, random));
			}

			internal override FipsAes.AesCfbMode CreateWithIv(hv algorithm, int size, byte[] iv)
			{
				return new FipsAes.AesCfbMode(algorithm, size, iv);
			}
		}

		internal class AesFlaggedMode : WrapCipher<FipsAes.AesFlaggedMode, hv>
		{
			/// <summary>
			/// A new flagged mode starts with the flag false and no IV.
			/// </summary>
			internal AesFlaggedMode(hv algorithm) : this(algorithm, false, (byte[])null)
			{
			}

			private AesFlaggedMode(hv algorithm, bool flag, byte[] iv) : base(algorithm, flag, iv)
			{
			}

			internal override FipsAes.AesFlaggedMode CreateWrapped(hv algorithm, bool flag, byte[] iv)
			{
				return new FipsAes.AesFlaggedMode(algorithm, flag, iv);
			}
		}

		internal class AesCipherProvider : du<FipsAes.AesAlgorithm>, du<FipsAes.AesBlockMode>, em<FipsAes.AesBlockMode>, dt<FipsAes.AesAlgorithm>, dt<FipsAes.AesBlockMode>, ei<FipsAes.AesBlockMode>
		{
			private readonly en<gb> parameterProvider;
			/// <summary>
			/// The name argument is not stored; only the parameter provider is kept and shared by
			/// every engine this class builds.
			/// </summary>
			public AesCipherProvider(string name, en<gb> parameterProvider)
			{
				this.parameterProvider = parameterProvider;
			}

			public dx<FipsAes.AesBlockMode> __ne4e57b6466be162c9e1edba6(FipsAes.AesBlockMode mode)
			{
				// This passes false to CreateModeCipher, so the cipher is set up for decryption;
				// CreateEncryptor passes true.
				return CreateModeCipher(false, mode);
			}

			public dx<FipsAes.AesBlockMode> CreateEncryptor(FipsAes.AesBlockMode mode)
			{
				return CreateModeCipher(true, mode);
			}

			dx<FipsAes.AesBlockMode> em<FipsAes.AesBlockMode>.__n2e759adb85856aa615db3372(FipsAes.AesBlockMode mode)
			{
				return CreateEncryptor(mode);
			}

			private dx<FipsAes.AesBlockMode> CreateModeCipher(bool forEncryption, FipsAes.AesBlockMode mode)
			{
				// Mode engines get the whole parameter provider plus the direction, and are then
				// initialised with a go built from the mode's IV.
				gc engine = fg.apr("FipsAES", mode.Target.blm, mode, forEncryption, parameterProvider);

				engine.__ncc8ff817beb5fe4eba5bfdbe(forEncryption, go.aui(null, mode.GetIvCopy()));

				return new cs<FipsAes.AesBlockMode>(mode, engine);
			}

			public CipherContext<FipsAes.AesAlgorithm> CreateBlockDecryptor(FipsAes.AesAlgorithm algorithm)
			{
				return CreateBlockContext(false, algorithm);
			}

			CipherContext<FipsAes.AesAlgorithm> dt<FipsAes.AesAlgorithm>.__n7b229bd5f5be74fef492af08(FipsAes.AesAlgorithm algorithm)
			{
				return CreateBlockDecryptor(algorithm);
			}

			public CipherContext<FipsAes.AesAlgorithm> __na0bd7d5fdc57167583bdde40(FipsAes.AesAlgorithm algorithm)
			{
				return CreateBlockContext(true, algorithm);
			}

			private CipherContext<FipsAes.AesAlgorithm> CreateBlockContext(bool forEncryption, FipsAes.AesAlgorithm algorithm)
			{
				// Block engines receive parameters created for the matching direction, either
				// dl.Encryption or dl.Decryption, so the key set up inside CreateParameters
				// matches the engine's direction.
				gc engine = fg.aps("FipsAES", algorithm.Target.blm, algorithm, parameterProvider.__n0bf72a8712cec05cd5aeb54a(forEncryption ? dl.Encryption : dl.Decryption));

				// Plain block contexts are initialised with null because they carry no IV.
				engine.__ncc8ff817beb5fe4eba5bfdbe(forEncryption, null);

				return new cp<FipsAes.AesAlgorithm>(forEncryption, algorithm, engine);
			}

			public CipherContext<FipsAes.AesBlockMode> CreateModeDecryptor(FipsAes.AesBlockMode mode)
			{
				return CreateModeContext(false, mode);
			}

			CipherContext<FipsAes.AesBlockMode> dt<FipsAes.AesBlockMode>.__n7b229bd5f5be74fef492af08(FipsAes.AesBlockMode mode)
			{
				return CreateModeDecryptor(mode);
			}

			public CipherContext<FipsAes.AesBlockMode> __na0bd7d5fdc57167583bdde40(FipsAes.AesBlockMode mode)
			{
				return CreateModeContext(true, mode);
			}

			private CipherContext<FipsAes.AesBlockMode> CreateModeContext(bool forEncryption, FipsAes.AesBlockMode mode)
			{
				gc engine = fg.apr("FipsAES", mode.Target.blm, mode, forEncryption, parameterProvider);

				// This matches CreateModeCipher, except that the IV holder is built with new
				// go(...) and the result is wrapped in a cp context instead of cs.
				engine.__ncc8ff817beb5fe4eba5bfdbe(forEncryption, new go((gd)null, mode.GetIvCopy()));

				return new cp<FipsAes.AesBlockMode>(forEncryption, mode, engine);
			}
		}

		internal class AesCipherService : CipherTransform
		{
			private readonly bool approvedMode;
			private readonly CipherEngine algorithm;
			private readonly byte[] keyBytes;
			private readonly FipsAes.AesCipherProvider provider;
			/// <summary>
			/// This is assigned only when CryptoHelper.ane() returned false during construction;
			/// otherwise it stays null.
			/// </summary>
			private readonly ha.hd gcmProvider;

			internal AesCipherService(FipsAes.AesKey key)
			{
				// The result of ane() is captured once, and every later call is checked against it
				// through CryptoHelper.anj.
				approvedMode = CryptoHelper.ane();
				algorithm = key.Algorithm;
				keyBytes = key.GetKeyBytes();
				// A single keyed parameter provider is shared by the block provider and the ha.hd
				// provider.
				en<gb> parameters = new FipsAes.AesParameterProvider(new gn(keyBytes));

				provider = new FipsAes.AesCipherProvider("AES", parameters);

				if (!CryptoHelper.ane())
				{
					gcmProvider = new ha.hd("AES", parameters);
				}
			}

			public CipherContext<T0> GetBlockDecryptor<T0>(T0 parameters) where T0 : CipherProcessor<CipherEngine>
			{
				CryptoHelper.anj(approvedMode, "Service");
				// Every entry point checks in this order: the mode captured at construction, then
				// the key length, then the algorithm identity against parameters.bmy.
				FipsAes.CheckKeyAlgorithm(algorithm, keyBytes, parameters.bmy);

				try
				{
					// This cast fails with InvalidCastException when the provider does not
					// implement dt for T0, which is how unsupported parameter types are detected.
					return ((dt<T0>)(object)provider).__n7b229bd5f5be74fef492af08(parameters);
				}
				catch (System.InvalidCastException rex)
				{
					// When cn.alv rejects the algorithm, the cast failure is rethrown as
					// NotSupportedException; otherwise the original exception is thrown again.
					if (!cn.alv(parameters.bmy))
					{
						throw new System.NotSupportedException("cannot create a block decryptor from non-block mode", rex);
					}

					throw rex;
				}
			}

			CipherContext<T0> CipherTransform.__n924239a4f238acb76e946436<T0>(T0 parameters)
			{
				return GetBlockDecryptor(parameters);
			}

			public CipherContext<T0> GetBlockEncryptor<T0>(T0 parameters) where T0 : CipherProcessor<CipherEngine>
			{
				CryptoHelper.anj(approvedMode, "Service");
				FipsAes.CheckKeyAlgorithm(algorithm, keyBytes, parameters.bmy);

				try
				{
					return ((du<T0>)(object)provider).__na0bd7d5fdc57167583bdde40(parameters);
				}
				catch (System.InvalidCastException rex)
				{
					if (!cn.alv(parameters.bmy))
					{
						throw new System.NotSupportedException("cannot create a block encryptor from non-block mode", rex);
					}

					throw rex;
				}
			}

			CipherContext<T0> CipherTransform.__nd282a0fcf9126c58ae960244<T0>(T0 parameters)
			{
				return GetBlockEncryptor(parameters);
			}

			public dx<T0> __n54e90e82dd45936dcce68628<T0>(T0 parameters) where T0 : CipherProcessor<CipherEngine>
			{
				CryptoHelper.anj(approvedMode, "Service");
				FipsAes.CheckKeyAlgorithm(algorithm, keyBytes, parameters.bmy);

				// ha.hb parameters are first checked by CryptoHelper.ank and then routed to
				// gcmProvider; all other parameters go to the block provider.
				if ((object)parameters is ha.hb)
				{
					CryptoHelper.ank(approvedMode, parameters.bmy);

					return ((ei<T0>)(object)gcmProvider).__ne4e57b6466be162c9e1edba6(parameters);
				}

				return ((ei<T0>)(object)provider).__ne4e57b6466be162c9e1edba6(parameters);
			}

			public dx<T0> GetEncryptor<T0>(T0 parameters) where T0 : CipherProcessor<CipherEngine>
			{
				CryptoHelper.anj(approvedMode, "Service");
				FipsAes.CheckKeyAlgorithm(algorithm, keyBytes, parameters.bmy);

				if ((object)parameters is ha.hb)
				{
					CryptoHelper.ank(approvedMode, parameters.bmy);

					return ((em<T0>)(object)gcmProvider).__n2e759adb85856aa615db3372(parameters);
				}

				return ((em<T0>)(object)provider).__n2e759adb85856aa615db3372(parameters);
			}

			dx<T0> CipherTransform.__nbae2445361afd66b72ec0986<T0>(T0 parameters)
			{
				return GetEncryptor(parameters);
			}
		}

		private class AesParameterProvider : en<gb>
		{
			private readonly gn keyParameter;

			internal AesParameterProvider(gn keyParameter)
			{
				this.keyParameter = keyParameter;
			}

			public gb CreateParameters(dl direction)
			{
				// Each call builds a new gs through Errors.apu, with AesSelfTest attached and
				// DefaultAlgorithm as the algorithm.
				gb cipher = Errors.apu<gs>(FipsAes.DefaultAlgorithm, new gs(), new FipsAes.AesSelfTest());

				if (keyParameter != null)
				{
					// Only dl.Encryption initialises for encryption; dl.Decryption and dl.None
					// both pass false.
					cipher.__n8c7b9dd90bbfc325b4a4602f(direction == dl.Encryption, keyParameter);
				}

				return cipher;
			}

			gb en<gb>.__n0bf72a8712cec05cd5aeb54a(dl direction)
			{
				return CreateParameters(direction);
			}
		}

		private class AesSelfTest : Processor<gs>
		{
			/// <summary>
			/// One block is encrypted and checked against the stored ciphertext. The output buffer
			/// is then decrypted in place and checked against the stored plaintext, and either
			/// mismatch throws through ThrowError.
			/// </summary>
			internal override void __n4fadc9510b64bbaa292ae7ea(gs cipher)
			{
				byte[] input = cc.agb("");
				byte[] output = new byte[input.Length];
				gn key = new gn(cc.agb(""));

				cipher.__n8c7b9dd90bbfc325b4a4602f(true, key);
				cipher.__ne57d102c0cca3661720f2acd(input, 0, output, 0);

				if (!ArrayCopier.ach(hx.bbo[hx.hy.Ciphertext], output))
				{
					ThrowError("failed self test on encryption");
				}

				cipher.__n8c7b9dd90bbfc325b4a4602f(false, key);
				cipher.__ne57d102c0cca3661720f2acd(output, 0, output, 0);

				if (!ArrayCopier.ach(hx.bbo[hx.hy.Plaintext], output))
				{
					ThrowError("failed self test on decryption");
				}
			}
		}
	}
