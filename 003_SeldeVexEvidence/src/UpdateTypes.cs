/*
 * Declares plain data structs for an operation outcome and for update details, plus delegate types
 * for update predicates, notifications, requests and result callbacks.
 */
using System;

public delegate bool UpdateInfoPredicate(UpdateInfo info);

public struct OperationResult
{
    public bool Succeeded;
    public string Message;
}

public struct UpdateInfo
{
    public bool IsEnabled;
    public Version AppVersion;
    public string DownloadUrl;
    public string Checksum;
}

public delegate void NotifyEventHandler(object sender, EventPayload payload);

public delegate void RequestHandler(UpdateRequest request);

public delegate void OperationResultHandler(OperationResult result);
