/*
 * Defines a small immutable value type that carries a prompt and an image string together, so both
 * can be passed as one value.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ScreenLensAI.Core;
using Clipboard = System.Windows.Clipboard;
using Button = System.Windows.Controls.Button;
using DragDrop = System.Windows.DragDrop;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using DragEventHandler = System.Windows.DragEventHandler;
using ListViewItem = System.Windows.Controls.ListViewItem;
using Path = System.IO.Path;

namespace ScreenLensAI.App;

/// <summary>
/// As a positional record, two instances are equal whenever both strings match, and the generated
/// properties are init-only, so a submission cannot change after it is built; neither string is
/// checked for null or emptiness here.
/// </summary>
public sealed record FollowUpSubmission(string Prompt, string ImageDataUrl);
