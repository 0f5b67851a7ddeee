/*
 * Contract for picking photos: PickPhotosAsync returns the picked LocalFiles, while events report
 * the start with an int, each picked file and the completed list; Clean takes no arguments.
 */
using PrisaRo.Data.FileSystem;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PrisaRo.Dependencies
{
    public interface IPhotosPicker
    {
        event EventHandler<int> OnMediaPickedStarted;
        event EventHandler<LocalFile> OnMediaPicked;
        event EventHandler<IList<LocalFile>> OnMediaPickedCompleted;

        Task<IList<LocalFile>> PickPhotosAsync();

        void Clean();
    }
}
