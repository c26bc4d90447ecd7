namespace Breeze.Core;

/// <summary>Which notifications the inbox shows.</summary>
public enum InboxFilter { All, Unread }
