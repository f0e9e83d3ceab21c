/*
 * Declares contracts only, with no method bodies. The generic cipher types are rooted at
 * CipherProcessor<T>, whose one member Data exposes an engine constrained to CipherEngine.
 * Alongside them are stream, hash, holder, projector and stage contracts that pass Stream objects
 * and byte-array slices. The generic chain grows from CipherProcessor through ICipherTransform and
 * ICipherResult to ICipherFactory and ISelectableEntity, all over the same TEngine. Many type
 * parameters are marked out, so a contract over a derived result can be used where one over its
 * base is expected. Methods taking a key parameter of generic type T return a holder, envelope,
 * source, encoder or hash provider typed by that same T.
 */
using System;
using System.IO;

internal interface IStreamCodec
{
    int Encode(byte[] data, int offset, int length, Stream output);
    int WriteTo(byte[] data, int offset, int length, Stream output);
    int WriteText(string data, Stream output);
}

/// <summary>
/// Values are positional, Alpha 0 through Epsilon 4; IConverter&lt;T&gt;.Convert maps one of these
/// five steps to a T.
/// </summary>
internal enum Step
{
    Alpha,
    Beta,
    Gamma,
    Delta,
    Epsilon
}

/// <summary>
/// Unlike ICipherTransform, TResult is unconstrained here, so Resolve may yield any type;
/// ICipherFactory is what narrows it to a CipherProcessor over the same engine.
/// </summary>
internal interface ICipherResult<out TResult, out TEngine> : CipherProcessor<TEngine>
    where TEngine : CipherEngine
{
    int Depth { get; }
    TResult Resolve(int index);
}

/// <summary>
/// CipherProcessor&lt;TEngine&gt; is reached through every listed base, yet an implementer supplies
/// a single Data property, since one interface inherited along several paths counts once.
/// </summary>
internal interface ICipherFactory<out TResult, out TEngine> : ICipherResult<TResult, TEngine>, CipherProcessor<TEngine>, ICipherTransform<TResult, TEngine>
    where TResult : CipherProcessor<TEngine>
    where TEngine : CipherEngine
{
    TResult ResolveChild(RandomSource random, int index);
}

internal interface IMatcher<T>
{
    bool Matches(T value);
}

internal interface CipherResult
{
    int Capacity { get; }
    int ReadChunk(int length);
    int WriteChunk(int length);
    Stream Body { get; }
}

/// <summary>
/// T appears only as the Payload result, which is what allows it to be declared out; Align,
/// CreateReader and CreateSource do not depend on T.
/// </summary>
internal interface CipherContext<out T>
{
    T Payload { get; }
    int Size { get; }
    int Align(int length);
    IStreamChannel CreateReader(Stream stream, BlockTransform transform);
    CipherResult CreateSource(Stream stream);
}

internal interface CipherTransform
{
    /// <summary>
    /// Each method is generic with T constrained to CipherProcessor&lt;CipherEngine&gt;; because
    /// CipherProcessor is covariant, a processor over a reference-type engine deriving from
    /// CipherEngine also qualifies.
    /// </summary>
    CipherContext<T> CreateEnvelope<T>(T key) where T : CipherProcessor<CipherEngine>;
    CipherContext<T> CreateWrappedEnvelope<T>(T key) where T : CipherProcessor<CipherEngine>;
    IValueHolder<T> CreateHolder<T>(T key) where T : CipherProcessor<CipherEngine>;
    IValueHolder<T> CreateWrappedHolder<T>(T key) where T : CipherProcessor<CipherEngine>;
}

internal interface IEnvelopeProvider<T>
{
    CipherContext<T> CreateEnvelope(T key);
}

internal interface IEnvelopeBuilder<T>
{
    CipherContext<T> BuildEnvelope(T key);
}

internal interface Hash
{
    int Length { get; }
    byte[] ToArray();
    int CopyTo(byte[] output, int offset);
}

internal interface IStreamChannel
{
    int Read(int length);
    int Write(int length);
    Stream Underlying { get; }
}

internal interface IValueHolder<out T>
{
    T Value { get; }
    int Probe(int length);
    IStreamChannel OpenChannel(Stream stream);
}

internal interface IRichHolder<out T> : IValueHolder<T>
{
    KeyBase Info { get; }
}

internal interface IFilter<T>
{
    bool Accepts(T value);
}

/// <summary>
/// Returns a delegate built from the ResolveContext instead of a value, so a T exists only once the
/// caller invokes it; the three projector interfaces below share this shape with processor inputs.
/// </summary>
internal interface IProjector<T>
{
    Func<IKeyMaterial, T> Project(ResolveContext context);
}

internal interface IPairProjector<T>
{
    Func<CipherProcessor<CipherEngine>, RandomSource, T> ProjectPair(ResolveContext context);
}

internal interface ISingleProjector<T>
{
    Func<CipherProcessor<CipherEngine>, T> ProjectSingle(ResolveContext context);
}

internal interface IAltProjector<T>
{
    Func<CipherProcessor<CipherEngine>, T> ProjectAlternate(ResolveContext context);
}

internal interface IHolderFactory<T>
{
    IValueHolder<T> CreateHolder(T key);
}

internal interface HashProvider<out T>
{
    T Value { get; }
    int Code { get; }
    HashTransform<Hash> OpenReader();
}

internal interface IResultFactory<T>
{
    HashProvider<T> CreateResult(T key);
}

internal interface ICryptoEngine
{
    int KeySize { get; }
    int BlockSize { get; }
    int Verify(byte[] first, byte[] second, bool flag);
    void SetKey(byte[] key);
    CipherBase Encrypt(CipherEngine engine);
    CipherBase Decrypt(CipherEngine engine);
}

internal interface IWrapper<T>
{
    IValueHolder<T> Wrap(T key);
}

internal interface IConverter<T>
{
    T Convert(Step step);
}

internal interface IKeyMaterial
{
    CipherEngine Content { get; }
}

internal interface IByteSource<out T>
{
    T Source { get; }
    Hash Extract(byte[] data, int offset, int length);
}

internal interface IByteSourceFactory<T>
{
    IByteSource<T> CreateSource(T key);
}

internal interface ISourceFactory
{
    IByteSource<T> CreateSourceFor<T>(T key) where T : CipherProcessor<CipherEngine>;
}

internal interface IEncoder<out T>
{
    T Origin { get; }
    Hash Encode(byte[] data);
}

internal interface IEncoderFactory<T>
{
    IEncoder<T> CreateEncoder(T key);
}

internal interface IEncoderProvider
{
    IEncoder<T> CreateEncoderFor<T>(T key) where T : CipherProcessor<CipherEngine>;
}

/// <summary>
/// Root of the generic cipher chain; out on T lets a processor over a derived engine stand where
/// CipherProcessor&lt;CipherEngine&gt; is required.
/// </summary>
internal interface CipherProcessor<out T> where T : CipherEngine
{
    T Data { get; }
}

/// <summary>
/// Load has two overloads, one from a byte array and one from a RandomSource, both returning the
/// same TResult; Serialize returns a byte array.
/// </summary>
internal interface ICipherTransform<out TResult, out TEngine> : CipherProcessor<TEngine>
    where TResult : CipherProcessor<TEngine>
    where TEngine : CipherEngine
{
    byte[] Serialize();
    TResult Load(byte[] data);
    TResult Load(RandomSource random);
}

internal interface HashTransform<out T>
{
    Stream Source { get; }
    T Next();
}

internal interface KeyBase : IKeyMaterial
{
    byte[] ToBytes();
}

internal interface IBinaryMessageProvider<out T> where T : KeyBase
{
    T GetMessage();
}

internal interface ISelectableEntity<out TResult, out TEngine> : ICipherTransform<TResult, TEngine>, CipherProcessor<TEngine>
    where TResult : CipherProcessor<TEngine>
    where TEngine : CipherEngine
{
    bool IsValid { get; }
    TResult Select(bool flag);
}

internal interface BlockTransform
{
    string Label { get; }
    int ReadInto(byte[] output, int offset);
    int Measure(byte[] data);
}

/// <summary>
/// ITransformer, ICodecStage and ICipherStage declare the same Configure(bool, StageOptions)
/// signature but share no base interface, so code calling Configure must target each type
/// separately.
/// </summary>
internal interface ITransformer
{
    string Name { get; }
    void Configure(bool forEncryption, StageOptions options);
    int GetSize();
    bool IsEnabled { get; }
    int Transform(byte[] input, int inputOffset, byte[] output, int outputOffset);
    void Flush();
}

internal interface ICodecStage
{
    string Tag { get; }
    void Configure(bool forEncryption, StageOptions options);
    int Process();
    int Estimate(int length);
    int Seek(int length);
    /// <summary>
    /// Encode, Transform and Finish each come in two shapes: ones returning a new byte array, and
    /// ones writing into output from outputOffset and returning an int.
    /// </summary>
    byte[] Encode(byte input);
    int Encode(byte input, byte[] output, int outputOffset);
    byte[] Transform(byte[] input);
    byte[] Transform(byte[] input, int inputOffset, int length);
    int Transform(byte[] input, byte[] output, int outputOffset);
    int Transform(byte[] input, int inputOffset, int length, byte[] output, int outputOffset);
    byte[] Finish();
    byte[] Finish(byte[] input);
    byte[] Finish(byte[] input, int inputOffset, int length);
    int Finish(byte[] output, int outputOffset);
    int Finish(byte[] input, byte[] output, int outputOffset);
    int Finish(byte[] input, int inputOffset, int length, byte[] output, int outputOffset);
    void Reset();
}

internal interface IStackBuffer
{
    string Info { get; }
    int GetSize();
    int GetCount();
    void Push(byte input);
    void PushRange(byte[] input, int offset, int length);
    int Drain(byte[] output, int offset);
    void Clear();
}

internal interface ICipherStage
{
    string Title { get; }
    void Configure(bool forEncryption, StageOptions options);
    byte[] Encrypt(byte[] input, int offset, int length);
    byte[] Decrypt(byte[] input, int offset, int length);
}

internal interface IWritable
{
    void Write(byte[] data);
    void Write(long value);
    void Append(byte[] data);
    void Append(byte[] data, int offset, int length);
}
