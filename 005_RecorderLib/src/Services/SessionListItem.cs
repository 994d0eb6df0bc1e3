using RecorderLib.Models;

namespace RecorderLib.Services
{
    /// <summary>
    /// Represents a session in a list view (minimal information for performance)
    /// </summary>
    public class SessionListItem
    {
        public int Id { get; set; }
        public int? ProfileId { get; set; }
        public string? Description { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime? EndedAt { get; set; }
        /// <summary>
        /// Defaults to an empty string rather than null; callers should treat "" as an unset
        /// status.
        /// </summary>
        public string Status { get; set; } = "";
        /// <summary>
        /// Paused time is kept as whole seconds, so active time is EndedAt (or now) minus StartedAt
        /// minus this value.
        /// </summary>
        public int TotalPausedSeconds { get; set; }
        /// <summary>
        /// Count of chunks belonging to this session, filled in for the list view so it can be
        /// shown without loading the chunks themselves.
        /// </summary>
        public int ChunkCount { get; set; } // Number of chunks in this session
        public int? ServerId { get; set; } // Server-assigned ID (null if not uploaded)
        public DateTime? UploadedAt { get; set; } // When session was uploaded
        public string PostProcessingStatus { get; set; } = "none";
    }

    /// <summary>
    /// Represents detailed information about a recording session
    /// </summary>
    public class SessionDetails
    {
        public int Id { get; set; }
        public int? ProfileId { get; set; }
        public string? ProfileName { get; set; }
        public string? Description { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime? EndedAt { get; set; }
        /// <summary>
        /// Null whenever the session is not currently paused.
        /// </summary>
        public DateTime? PausedAt { get; set; }
        public string Status { get; set; } = "";
        public int TotalPausedSeconds { get; set; }
        public int ChunkCount { get; set; }
        public int SourceCount { get; set; }
        public int? ServerId { get; set; } // Server-assigned ID (null if not uploaded)
        public DateTime? UploadedAt { get; set; } // When session was uploaded
        public DateTime CreatedAt { get; set; }
        public bool CreateOneFpsVersion { get; set; }
        public bool Create32xSpeedup { get; set; }
        public bool CreateWaveform { get; set; }
        public bool StoreOriginal { get; set; }
        public bool CompressRecording { get; set; }
        public int ChunkDurationSeconds { get; set; }
        public bool AutoMergeOverlay { get; set; }
        public bool AutoMergeAudio { get; set; }
        /// <summary>
        /// Defaults to "none" rather than null, so a session that never entered post-processing
        /// still has a status to display or compare against.
        /// </summary>
        public string PostProcessingStatus { get; set; } = "none";
        public string? PostProcessingError { get; set; }
        public DateTime? PostProcessedAt { get; set; }
    }
}
