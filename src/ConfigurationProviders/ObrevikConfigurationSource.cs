using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using System.IO;

namespace Obrevik.DataServer.ConfigurationProviders
{
    /// <summary>
    /// Configuration source for the custom JSON format. It splits a rooted path into a physical
    /// file provider and a file name, and builds an ObrevikConfigurationProvider after the
    /// builder's defaults are applied.
    /// </summary>
    public class ObrevikConfigurationSource : FileConfigurationSource
    {
        public ObrevikConfigurationSource(string fileName) 
        {
            // For an absolute path, the provider is rooted at the file's directory and Path holds
            // only the file name. A relative path is kept unchanged for the default provider.
            if (FileProvider == null && !string.IsNullOrEmpty(fileName) && System.IO.Path.IsPathRooted(fileName)) {
                FileProvider = new PhysicalFileProvider(System.IO.Path.GetDirectoryName(fileName));
                Path = System.IO.Path.GetFileName(fileName);
            } else {
                Path = fileName;
            }
        }

        public override IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            // EnsureDefaults fills in the builder's file provider when none was set, which is the
            // case for a relative path.
            EnsureDefaults(builder);
            return new ObrevikConfigurationProvider(this);
        }
    }
}
