namespace Obrotro.ConfigurationLogging.Client
{
    using System;

    /// <summary>One change made by a logged operation, on one target object.</summary>
    public abstract class OperationDetailInfoBase
    {
        public Func<string> Text { get; set; }

        public string TargetObjectType { get; set; }

        public string TargetObjectUid { get; set; }

        public string TargetObjectName { get; set; }

        public bool IsSuccessful { get; set; }
    }

    /// <summary>A property that a logged operation changed.</summary>
    public class OperationDetailPropertyChangeInfo : OperationDetailInfoBase
    {
        public string PropertyName { get; set; }

        public string PreviousValue { get; set; }

        public string NewValue { get; set; }
    }

    /// <summary>Another action of a logged operation.</summary>
    public class OperationDetailActionInfo : OperationDetailInfoBase
    {
    }
}
