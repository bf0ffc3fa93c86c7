namespace Telverel.Helper {
  /// <summary>
  /// Result of ServiceHelper's work: Success, or the step that failed.
  /// </summary>
  public enum StatusCode {
    Success = 0,
    CertificateFailed = 1,
    BindingFailed = 2,
    RegistryFailed = 3
  }
}
