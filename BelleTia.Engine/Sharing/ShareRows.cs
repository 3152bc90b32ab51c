namespace BelleTia.Engine.Sharing;

/// <summary>Server-advertised sharing policy.</summary>
public sealed record ShareConfig(bool RequireEnrollment, string? MinApp, string? Community,
                                 ShareLimits Limits);

/// <summary>Row caps per upload and per day.</summary>
public sealed record ShareLimits(int RowsPerUpload, int RowsPerDay);

/// <summary>Enrollment response.</summary>
public sealed record ShareRegistration(string Install, string Player, string Salt,
                                       bool Existing);

/// <summary>Upload result: rows accepted and rows ignored.</summary>
public sealed record ShareUploadResult(int Accepted, int Ignored);

/// <summary>The server's current view of this install.</summary>
public sealed record ShareMe(string Player, string Install,
                             Dictionary<string, int> Counts, long? LastUpload, int Pcs);

/// <summary>Result returned by the delete call.</summary>
public sealed record ShareDeleted(int Deleted, int Pcs);

/// <summary>A pairing code and its expiry.</summary>
public sealed record ShareCode(string Code, long Expires);
