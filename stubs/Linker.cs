// Stand-in for the host's linker: tells its owner each time a linked attribute of a kernel element is set.
using ArchitectureLayer.Architecture.Kernel;
using ParametersManager;

namespace Linker
{
    /// <summary>Told when linked data changes.</summary>
    public interface ILinkerOwner
    {
        void NotificationLinkedDataHasChanged(object objectId, object newValue);
    }

    /// <summary>Links attributes to their owner.</summary>
    public interface ILinker
    {
        void RegisterLink(ILinkerOwner owner, string path);
    }

    /// <summary>Links attributes given as "element id|attribute path".</summary>
    public class Linker : ILinker
    {
        private readonly Kernel kernel;

        public Linker(ILinkerOwner owner, Kernel kernel)
        {
            this.kernel = kernel;
        }

        public void RegisterLink(ILinkerOwner owner, string path)
        {
            int split = path.IndexOf('|');
            ParameterModel model = kernel.ElementsProvider.GetElement<ParameterModel>(path.Substring(0, split));
            model.GetAttribute(path.Substring(split + 1)).Changed += value => owner.NotificationLinkedDataHasChanged(path, value);
        }
    }
}
