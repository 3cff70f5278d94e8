using System;
using Launcher;

namespace App.Region{public interface IImporter{[System.Runtime.CompilerServices.SpecialName]bool IsEnabled();void ImportFiles(string[]paths,System.Action<ButtonState[]>done=null);void ImportFile(string path,System.Action<Stage>done=null);}}
