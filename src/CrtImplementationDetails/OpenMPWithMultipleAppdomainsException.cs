/*
 * Serializable exception type with a parameterless constructor and the protected constructor used
 * to rebuild it from serialized data.
 */
namespace CrtImplementationDetails {
  using System;
  using System.Runtime.Serialization;
  using System.Security;

  [Serializable]
  internal class OpenMPWithMultipleAppdomainsException : Exception {
    protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context)
      : base(info, context) {
    }

    public OpenMPWithMultipleAppdomainsException() {
    }
  }
}
