using System.ComponentModel;

namespace Obrotro.Console.Common {
    /// <summary>
    /// Represents a base class for a model. A model is an ObjectWithPropertyBag providing
    /// up-to-date INotifyPropertyChanged support.
    /// </summary>
    public abstract class ModelBase : ObjectWithPropertyBag {
        

    }
}
