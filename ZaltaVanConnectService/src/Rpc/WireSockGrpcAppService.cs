/*
 * Exposes the engine's profiles, service configuration, feedback and licences as gRPC calls. Each
 * call runs synchronously and returns an already completed task. Most calls go through Reply,
 * which logs any exception and turns it into a normal reply with Status set to Failed, so the
 * client sees failures as data. RpcGetServiceConfig, RpcFeedbackGetStatus and RpcGetLicenses
 * bypass Reply, so an exception there reaches the client as a gRPC error. RpcFeedbackDownload
 * streams the archive and reports a missing archive as a FailedPrecondition error.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using WireSockGrpcAPI;
using ZaltaVan.Engine;

namespace ZaltaVan.Connect.Service.Rpc;

/// <summary>
/// Pipe "WireSockApp": profiles, service config, feedback and licences. A failed call answers a
/// non-zero Status with the reason in Message.
/// </summary>
public sealed class WireSockGrpcAppService(VpnEngine engine) : WireSockGrpcApp.WireSockGrpcAppBase
{
    /// <summary>
    /// Every failure reply sets this code; a success reply leaves Status at the proto default of
    /// zero.
    /// </summary>
    private const int Failed = 1;
    /// <summary>
    /// Chunk sizes vary because ReadAsync may return less than a full buffer. This is only the
    /// upper bound, so a 150,000-byte archive needs at least three chunks.
    /// </summary>
    private const int ChunkSize = 64 * 1024;

    public override Task<RpcProfileListResponse> RpcGetProfileList(Empty request, ServerCallContext context)
        => Reply(() => new RpcProfileListResponse { List = { engine.Profiles.List() } }, message => new RpcProfileListResponse { Status = Failed, Message = message });

    public override Task<RpcProfileResponse> RpcGetProfile(RpcGetProfileRequest request, ServerCallContext context)
        => Reply(() => new RpcProfileResponse { ProfileBody = engine.Profiles.Get(request.Profile) }, message => new RpcProfileResponse { Status = Failed, Message = message });

    public override Task<RpcProfileResponse> RpcExportProfile(RpcGetProfileRequest request, ServerCallContext context)
        => RpcGetProfile(request, context);

    public override Task<RpcStatusResponse> RpcSetProfile(RpcSetProfileRequest request, ServerCallContext context)
        => Reply(() => engine.Profiles.Set(request.Profile, request.ProfileBody));

    public override Task<RpcStatusResponse> RpcRemoveProfile(RpcRemoveProfileRequest request, ServerCallContext context)
        => Reply(() => engine.Profiles.Remove(request.Profile));

    public override Task<RpcStatusResponse> RpcDuplicateProfile(RpcDuplicateProfileRequest request, ServerCallContext context)
        => Reply(() => engine.Profiles.Duplicate(request.Profile));

    public override Task<RpcStatusResponse> RpcImportProfile(RpcImportProfileRequest request, ServerCallContext context)
        => Reply(() => engine.Profiles.Import(request.Profile, request.ProfileBody));

    public override Task<RpcStatusResponse> RpcRenameProfile(RpcRenameProfileRequest request, ServerCallContext context)
        => Reply(() => engine.Profiles.Rename(request.Profile, request.NewName));

    public override Task<RpcProtoServiceConfig> RpcGetServiceConfig(Empty request, ServerCallContext context)
        => Task.FromResult(engine.Config.Get());

    public override Task<RpcStatusResponse> RpcSetServiceConfig(RpcProtoServiceConfig request, ServerCallContext context)
        => Reply(() => engine.Config.Set(request));

    public override Task<RpcStatusResponse> RpcFeedbackStart(Empty request, ServerCallContext context)
        => Reply(engine.Feedback.Start);

    public override Task<RpcStatusResponse> RpcFeedbackBuild(RpcFeedbackBuildRequest request, ServerCallContext context)
        => Reply(() => engine.Feedback.Build(request.IncludeLogs, request.IncludeDumps, request.AppDataDirectory, request.AppTempDirectory));

    public override Task<RpcStatusResponse> RpcFeedbackSend(RpcFeedbackSendRequest request, ServerCallContext context)
        => Reply(() => engine.Feedback.Send(request.Name, request.Email, request.Message, request.IncludeAttachment));

    public override Task<RpcFeedbackStatusResponse> RpcFeedbackGetStatus(Empty request, ServerCallContext context)
    {
        // Status is read once, so every field below comes from the same value.
        var status = engine.Feedback.Status;
        return Task.FromResult(new RpcFeedbackStatusResponse
        {
            Status = status.Error == null ? 0 : Failed,
            Message = status.Error ?? string.Empty,
            Progress = status.Progress,
            Finished = status.Finished,
            Canceled = status.Canceled,
            FileSize = status.FileSize
        });
    }

    public override Task<RpcStatusResponse> RpcFeedbackFinish(Empty request, ServerCallContext context)
        => Reply(engine.Feedback.Finish);

    public override Task<RpcStatusResponse> RpcFeedbackCancel(Empty request, ServerCallContext context)
        => Reply(engine.Feedback.Cancel);

    public override async Task RpcFeedbackDownload(Empty request, IServerStreamWriter<RpcFeedbackChunk> responseStream, ServerCallContext context)
    {
        Stream archive;
        try
        {
            // The archive is opened before any chunk is written, so a refusal ends the call before
            // the stream has started.
            archive = engine.Feedback.OpenArchive();
        }
        catch (InvalidOperationException e)
        {
            // Only InvalidOperationException becomes FailedPrecondition. Other exceptions are not
            // caught here and end the call as gRPC errors.
            throw new RpcException(new Status(StatusCode.FailedPrecondition, e.Message));
        }
        // The archive stream is disposed after the last chunk, or when a read, a write or a
        // cancellation throws.
        await using (archive)
        {
            var buffer = new byte[ChunkSize];
            int read;
            // The loop ends when ReadAsync returns 0 at end of stream. A cancelled call makes
            // ReadAsync throw instead of looping on.
            while ((read = await archive.ReadAsync(buffer, context.CancellationToken)) > 0)
            {
                // ByteString.CopyFrom copies the bytes read, so the same buffer can be refilled on
                // the next pass. Size repeats that byte count.
                await responseStream.WriteAsync(new RpcFeedbackChunk { Size = read, Data = ByteString.CopyFrom(buffer, 0, read) });
            }
        }
    }

    public override Task<RpcLicenseListResponse> RpcGetLicenses(Empty request, ServerCallContext context)
        => Task.FromResult(new RpcLicenseListResponse { Licenses = { engine.Licenses.Records }, ActiveLicenseId = engine.Licenses.ActiveLicenseId });

    public override Task<RpcStatusResponse> RpcAddLicense(RpcAddLicenseRequest request, ServerCallContext context)
        => Reply(() => engine.Licenses.Add(request.EncodedLicense));

    public override Task<RpcStatusResponse> RpcRemoveLicense(RpcRemoveLicenseRequest request, ServerCallContext context)
        => Reply(() => engine.Licenses.Remove(request.EncodedLicense, request.LicenseId));

    public override Task<RpcStatusResponse> RpcSetActiveLicense(RpcSetActiveLicenseRequest request, ServerCallContext context)
        => Reply(() => engine.Licenses.SetActive(request.LicenseId));

    /// <summary>
    /// Adapts a void engine call: completing gives a new RpcStatusResponse with Status 0 and an
    /// empty Message.
    /// </summary>
    private Task<RpcStatusResponse> Reply(Action action)
        => Reply(() => { action(); return new RpcStatusResponse(); }, message => new RpcStatusResponse { Status = Failed, Message = message });

    /// <summary>
    /// Runs answer on the calling thread and catches every exception. It writes "Error: " plus the
    /// message to the engine log and returns failure(message), so the task never faults.
    /// </summary>
    private Task<T> Reply<T>(Func<T> answer, Func<string, T> failure)
    {
        try
        {
            return Task.FromResult(answer());
        }
        catch (Exception e)
        {
            engine.Log.Write("Error: " + e.Message);
            return Task.FromResult(failure(e.Message));
        }
    }
}
