namespace CyneTix.Core.Send;

/// <summary>
/// A single file attachment with its raw content, free of transport concerns.
/// </summary>
public sealed record MailAttachment(string FileName, string ContentType, byte[] Content);
