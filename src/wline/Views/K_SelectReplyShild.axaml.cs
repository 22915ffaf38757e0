/*
 * Shows a window where the operator picks a previously printed label to reprint. The constructor
 * sizes and centres the window on the primary screen, then disables the box and pallet buttons
 * when their printers are off. Each reprint handler stores its choice in selected and closes the
 * window, so the caller reads selected after the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;

using Avalonia.Input;
using Common;
using DynamicData;


namespace wline.Views;

public partial class K_SelectReplyShild : Window
{
	private MainParameters mParam;

	/// <summary>
	/// Stays None if the window closes without a reprint choice, for example through the close
	/// button.
	/// </summary>
	public ManualChoiseSelected selected = ManualChoiseSelected.None;

	public K_SelectReplyShild(MainParameters _param)
	{
		InitializeComponent();

		mParam = _param;

		// Получите размеры основного экрана
		var screen = Screens.Primary;
		if (screen != null)
		{
			var bounds = screen.Bounds;
			// Example: a 1920x1080 screen gives 480 by 432 at position (720, 324).
			double width = (bounds.Width) / 4;
			double height = ((bounds.Height)) / 2.5;

			Width = width;
			Height = height;

			// Установите положение окна по центру
			Position = new Avalonia.PixelPoint(
				(int)((bounds.Width - width) / 2),
				(int)((bounds.Height - height) / 2)
			);
		}

		// Disabled only when the printer is both not enabled and has isUse equal to zero.
		if(!mParam.mPrinterResume.isEnable && mParam.mPrinterResume.isUse == 0)
		{
			repeat_box_shild.IsEnabled = false;
		}

		if(!mParam.mPrinterPallett.isEnable && mParam.mPrinterPallett.isUse == 0)
		{
			repeat_pallet_shild.IsEnabled = false;
		}
	}

	private void CloseWindow_Clicked(object sender, RoutedEventArgs args)
	{
		// Leaves selected as None.
		Close();
	}

	// Повтор последней основной этикетки
	private void RepeatLastMainLabel_Clicked(object sender, RoutedEventArgs args)
	{
		Console.WriteLine("Повтор последней основной этикетки");

		selected = ManualChoiseSelected.PrintLocalReply;
		Close();
	}

	// Повтор двух последних основных этикеток
	private void RepeatTwoLastMainLabel_Clicked(object sender, RoutedEventArgs args)
	{
		Console.WriteLine("Повтор двух последних основных этикеток");

		selected = ManualChoiseSelected.PrintTwoLocalReply;
		Close();
	}


	// Печать последней этикетки короба
	private void RepeatLastBoxLabel_Clicked(object sender, RoutedEventArgs args)
	{
		Console.WriteLine("Повтор последней этикетки короба");

		selected = ManualChoiseSelected.PrintResumeReply;
		Close();
	}


	// Печать последней этикетки палеты
	private void RepeatLastPalletLabel_Clicked(object sender, RoutedEventArgs args)
	{
		Console.WriteLine("Повтор последней этикетки палеты");

		selected = ManualChoiseSelected.PrintPallettReply;
		Close();
	}
}
