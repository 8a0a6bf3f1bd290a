/*
 * Updates the manager appearance settings by loading the stored application settings and
 * reconciling each of three image slots with file storage. It then writes the template color and
 * start-page flag and saves once. For each slot, HandleFile compares the uploaded file name with
 * the file-name part of the stored value. A missing upload or a different name deletes the stored
 * file. A different name then saves the upload and keeps the id storage returns. A matching name
 * keeps the stored value unchanged.
 */
using MediatR;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.Extensions;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Valtetec.Kiosk.Application.Settings.SetManagerAppearanceSettingsCommand
{
    public record SetManagerAppearanceSettingsCommand(string TemplateColor, bool StartPage, StreamDto? ScreenSaverImage = null, StreamDto? BackgroundImage = null, StreamDto? StartPageImage = null) : IRequest;
    public record StreamDto(Stream Stream, string FileName, string Extension);
    public record FileDto(StreamDto? StreamDto, string? PreviousFileName = null);
    internal class SetManagerAppearanceSettingsCommandHandler : IRequestHandler<SetManagerAppearanceSettingsCommand>
    {
        private IApplicationDbContext context;
        private IFileStorage storage;

        public SetManagerAppearanceSettingsCommandHandler(IApplicationDbContext context, IFileStorage storage)
        {
            this.context = context;
            this.storage = storage;
        }
        /// <summary>
        /// Returns the value to store for one slot. With stored "imgs/a.png" and upload "a.png",
        /// nothing is deleted and "imgs/a.png" is returned. With upload "b.png", the old file is
        /// deleted and the new id is returned. With no upload, the old file is deleted and null
        /// clears the slot. With nothing stored, Path.GetFileName(null) is null, so any upload is
        /// saved.
        /// </summary>
        private async Task<string?> HandleFile(FileDto dto)
        {
            if (!string.IsNullOrEmpty(dto?.PreviousFileName))
            {
                if (dto.StreamDto == null || dto.StreamDto.FileName != Path.GetFileName(dto.PreviousFileName))
                {
                    await storage.DeleteAsync(dto.PreviousFileName);
                }
            }
            if (dto?.StreamDto != null)
            {
                if (dto?.StreamDto?.FileName != Path.GetFileName(dto?.PreviousFileName))
                {
                    // The id returned by storage is kept, not the uploaded name; later comparisons
                    // take its file name.
                    return await storage.SaveAsync(dto.StreamDto.Stream, dto.StreamDto.FileName);
                }
                return dto.PreviousFileName;
            }
            return null;
        }

        /// <summary>
        /// The slots are handled one after another, so storage deletes and saves happen before the
        /// database save at the end.
        /// </summary>
        public async Task Handle(SetManagerAppearanceSettingsCommand request, CancellationToken cancellationToken)
        {
            var settings = await context.Settings.GetApplicationSettings(cancellationToken);
            settings.Values.ManagerSettings.ScreenSaverImage = await HandleFile(new FileDto(request.ScreenSaverImage, settings.Values.ManagerSettings.ScreenSaverImage));
            settings.Values.ManagerSettings.BackgroundImage = await HandleFile(new FileDto(request.BackgroundImage, settings.Values.ManagerSettings.BackgroundImage));
            settings.Values.ManagerSettings.StartPageImage = await HandleFile(new FileDto(request.StartPageImage, settings.Values.ManagerSettings.StartPageImage));

            settings.Values.ManagerSettings.TemplateColor = request.TemplateColor;
            settings.Values.ManagerSettings.StartPage = request.StartPage;
            context.Settings.Update(settings);
            await context.SaveChangesAsync(cancellationToken);
        }
    }
}
