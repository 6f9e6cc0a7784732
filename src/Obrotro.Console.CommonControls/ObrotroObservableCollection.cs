namespace Obrotro.Console.CommonControls
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// An observable collection that takes several items at once.
    /// </summary>
    public class ObrotroObservableCollection<T> : ObservableCollection<T>
    {
        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }
    }
}
