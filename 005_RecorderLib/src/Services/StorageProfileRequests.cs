/*
 * Two positional records carry storage profile settings for creating and for updating a profile.
 */
namespace RecorderLib.Services;

/// <summary>
/// Name is required; every other setting defaults to null, so callers pass only the ones they set.
/// </summary>
public record ProfileCreateRequest(
	string Name,
	string? Description = null,
	bool? IsDefault = null,
	bool? ProcessWhileRecording = null,
	bool? CreateOneFpsVersion = null,
	bool? Create32xSpeedup = null,
	bool? CreateWaveform = null,
	bool? StoreOriginal = null,
	bool? CompressRecording = null,
	int? ChunkDurationSeconds = null,
	bool? AutoMergeOverlay = null,
	bool? AutoMergeAudio = null);

/// <summary>
/// Unlike the create request, Name is optional too, so an update may carry any subset of settings,
/// even none.
/// </summary>
public record ProfileUpdateRequest(
	string? Name = null,
	string? Description = null,
	bool? IsDefault = null,
	bool? ProcessWhileRecording = null,
	bool? CreateOneFpsVersion = null,
	bool? Create32xSpeedup = null,
	bool? CreateWaveform = null,
	bool? StoreOriginal = null,
	bool? CompressRecording = null,
	int? ChunkDurationSeconds = null,
	bool? AutoMergeOverlay = null,
	bool? AutoMergeAudio = null);
