namespace ObreZa.Dictation;

/// <summary>
/// Hidden is zero, so a default CapsuleState is Hidden.
/// </summary>
internal enum CapsuleState { Hidden, Listening, Finishing, Message }
