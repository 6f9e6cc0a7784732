using System;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// File name and Content Model
    /// </summary>
    public class FileNameAndContentModel : ModelBase, ICloneable
    {
        #region Public Constructors
        /// <summary>
        /// Initializes a new instance of the FileNameAndContentModel class.
        /// </summary>
        public FileNameAndContentModel(string fileName, string content)
        {
            // Both values are stored through the property bag, the same path later setters use.
            FileName = fileName;
            Content = content;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the FileName.
        /// </summary>
        public string FileName
        {
            get { return PropertyBag.GetAuto<string>(); }
            set { PropertyBag.SetAuto(value); }
        }

        /// <summary>
        /// Gets or sets the file content.
        /// </summary>
        public string Content
        {
            get { return PropertyBag.GetAuto<string>(); }
            set { PropertyBag.SetAuto(value); }
        }
        #endregion

        #region Public Methods
        public object Clone()
        {
            // Returns object, as ICloneable requires, so callers must cast the result back.
            return CloneObjectWithPropertyBag();
        }
        #endregion
    }
}
