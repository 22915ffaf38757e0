/*
 * Runs a tabbed verification wizard for a checkweigher, where each tab index is a stage. InitStage
 * fills a stage's instructions and tolerance labels when the tab is entered. TestStage validates
 * and saves the tab's inputs before RespondClicked moves on, while SkipStep_Clicked moves on
 * without validating. Per-step handlers turn an entered test weight into a latitude-corrected
 * weight through Latitude.GetLatWeight. Calculate handlers copy aggregate statistics from
 * CheckResults into the step's labels and keep the result in Result_Stage4 to Result_Stage7 until
 * TestStage saves it. The fields LatitudeCalibrate and LatitudeUser are shared state, and every
 * latitude handler and TestStage stage 0 overwrite them through int.TryParse, which writes 0 when
 * parsing fails.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.IO.Ports;

using Common;
using Common;
using wline.Converters;
using Avalonia.Threading;
using static wline.Views.K_MessageBox;

namespace wline.Views
{
	public partial class K_VerificationWindow : Window
	{
		/// <summary>
		/// Recomputes the latitude-corrected weight for the angle check on tab 2. An unparsable
		/// weight shows "---". With correction on, an unparsable latitude shows "0", and because
		/// TryParse writes 0 into the shared field, that field also stays 0 for later stages. With
		/// correction off, the entered text is copied unchanged. TestStage stage 2 later parses
		/// this label, so "---" blocks progress while "0" passes as a weight of 0.
		/// </summary>
		private void WeightAngle_Changed(object sender, RoutedEventArgs args)
		{
			double Weight;
			if (double.TryParse(verification_step3_weight.Text, out Weight))
			{
				// IsChecked is a nullable bool, so comparing it to true treats an indeterminate
				// (null) state as unchecked.
				if (verification_using_latitude.IsChecked == true)
				{
					if (!int.TryParse(verification_latitude_calibrate.Text, out LatitudeCalibrate))
					{
						verification_step3_weight_lat.Text = "0";
						return;
					}

					if (!int.TryParse(verification_latitude_using.Text, out LatitudeUser))
					{
						verification_step3_weight_lat.Text = "0";
						return;
					}

					// Shown with four decimals, so a corrected value of 5.00123 appears as
					// "5.0012".
					verification_step3_weight_lat.Text = string.Format("{0:0.0000}", Latitude.GetLatWeight(Weight, LatitudeCalibrate, LatitudeUser));
				}
				else
				{
					verification_step3_weight_lat.Text = verification_step3_weight.Text;
				}
			}
			else
			{
				verification_step3_weight_lat.Text = "---";
			}
		}

		/// <summary>
		/// Re-runs the step 4 recomputation when the latitude option is set. The handler ignores
		/// its sender and args, so null is passed for both.
		/// </summary>
		private void SetLatituseStep4_Clicked(object sender, RoutedEventArgs args)
		{
			WeightStep4_Changed(null, null);
		}

		/// <summary>
		/// Same recomputation as WeightAngle_Changed, writing the step 4 latitude label.
		/// CalculateStep4_Clicked copies whatever this label holds at the moment it runs into the
		/// stored results.
		/// </summary>
		private void WeightStep4_Changed(object sender, RoutedEventArgs args)
		{
			double Weight;
			if (double.TryParse(verification_step4_weight.Text, out Weight))
			{
				if (verification_using_latitude.IsChecked == true)
				{
					if (!int.TryParse(verification_latitude_calibrate.Text, out LatitudeCalibrate))
					{
						verification_step4_weight_lat.Text = "0";
						return;
					}

					if (!int.TryParse(verification_latitude_using.Text, out LatitudeUser))
					{
						verification_step4_weight_lat.Text = "0";
						return;
					}

					verification_step4_weight_lat.Text = string.Format("{0:0.0000}", Latitude.GetLatWeight(Weight, LatitudeCalibrate, LatitudeUser));
				}
				else
				{
					verification_step4_weight_lat.Text = verification_step4_weight.Text;
				}
			}
			else
			{
				verification_step4_weight_lat.Text = "---";
			}
		}

		/// <summary>
		/// Pulls aggregate statistics for the measurements gathered since the stage was entered and
		/// shows them in the step 4 labels. The result object is kept in Result_Stage4 only when it
		/// reports at least one full measurement. Otherwise every label resets to "---" and
		/// Result_Stage4 is cleared, so TestStage stage 3 refuses to advance.
		/// </summary>
		private void CalculateStep4_Clicked(object sender, RoutedEventArgs args)
		{
			var Results = CheckResults.Calculate(mParam, "Минимальный вес");
			// The count check also keeps the percentage division below from dividing by zero.
			if (Results != null && Results.FullMeasureCount > 0)
			{
				verification_step4_measure_count.Text = Results.FullMeasureCount.ToString();
				verification_step4_error_count.Text = string.Format("{0:0.0}%", 100 * Results.FullErrors / Results.FullMeasureCount);
				// WeightAvg is divided by 1000 and labelled kg, while the spread and noise values
				// are labelled g; for example, 5123.4 shows as "5.1234 кг".
				verification_step4_weight_avrg.Text = string.Format("{0:0.0000} кг", Results.WeightAvg / 1000);
				verification_step4_weight_spread.Text = string.Format("{0:0.00} г", Results.WeightDelta);
				verification_step4_weight_noise.Text = string.Format("{0:0.0} г", Results.Sigma);
				verification_step4_noise_spread.Text = string.Format("{0:0.0} г", Results.SigmsDelta);
				verification_step4_noise_sko.Text = string.Format("{0:0.0} г", Results.SigmaSKO);

				// The entered and corrected weights are attached as text so they are saved with
				// the statistics. The literal "null" is used when a box has no text.
				Results.WeightForTest = verification_step4_weight.Text ?? "null";
				Results.WeightForTestLat = verification_step4_weight_lat.Text ?? "null";
				Result_Stage4 = Results;
			}
			else
			{
				verification_step4_measure_count.Text = "---";
				verification_step4_error_count.Text = "---";
				verification_step4_weight_avrg.Text = "---";
				verification_step4_weight_spread.Text = "---";
				verification_step4_weight_noise.Text = "---";
				verification_step4_noise_spread.Text = "---";
				verification_step4_noise_sko.Text = "---";

				Result_Stage4 = null;
			}
		}

		/// <summary>
		/// Lists the per-measurement rows of the last step 4 calculation in a message box. It shows
		/// a semicolon-separated header (reading, weight, noise, error code), then each dataResult
		/// item on its own CRLF-separated line. Without a held calculation it shows an error
		/// instead.
		/// </summary>
		private void ShowResultStep4_Clicked(object sender, RoutedEventArgs args)
		{
			if (Result_Stage4 == null)
			{
				Common_Class.MessageBoxShow(this, "Нет результатов для отображения", "Ошибка");
				return;
			}

			string Data = String.Format("{0}; {1}; {2}; {3}", "Показания", "Вес", "Шум", "Код ошибки");
			foreach (var item in Result_Stage4.dataResult)
			{
				Data += "\r\n" + item;
			}
			Common_Class.MessageBoxShow(this, Data, "Результаты", MessageBoxButtons.Ok, MessageBoxType.Information);
		}

		/// <summary>
		/// Step 5 counterpart of SetLatituseStep4_Clicked, refreshing the step 5 corrected weight.
		/// </summary>
		private void SetLatituseStep5_Clicked(object sender, RoutedEventArgs args)
		{
			WeightStep5_Changed(null, null);
		}

		/// <summary>
		/// Step 5 copy of the latitude recomputation, with the same "---" and "0" outcomes, writing
		/// verification_step5_weight_lat.
		/// </summary>
		private void WeightStep5_Changed(object sender, RoutedEventArgs args)
		{
			double Weight;
			if (double.TryParse(verification_step5_weight.Text, out Weight))
			{
				if (verification_using_latitude.IsChecked == true)
				{
					if (!int.TryParse(verification_latitude_calibrate.Text, out LatitudeCalibrate))
					{
						verification_step5_weight_lat.Text = "0";
						return;
					}

					if (!int.TryParse(verification_latitude_using.Text, out LatitudeUser))
					{
						verification_step5_weight_lat.Text = "0";
						return;
					}

					verification_step5_weight_lat.Text = string.Format("{0:0.0000}", Latitude.GetLatWeight(Weight, LatitudeCalibrate, LatitudeUser));
				}
				else
				{
					verification_step5_weight_lat.Text = verification_step5_weight.Text;
				}
			}
			else
			{
				verification_step5_weight_lat.Text = "---";
			}
		}

		/// <summary>
		/// Step 5 counterpart of CalculateStep4_Clicked. It fills the step 5 labels and holds the
		/// result in Result_Stage5 for TestStage stage 4, or clears it when there are no full
		/// measurements.
		/// </summary>
		private void CalculateStep5_Clicked(object sender, RoutedEventArgs args)
		{
			var Results = CheckResults.Calculate(mParam, "Минимальный вес");
			if (Results != null && Results.FullMeasureCount > 0)
			{
				verification_step5_measure_count.Text = Results.FullMeasureCount.ToString();
				verification_step5_error_count.Text = string.Format("{0:0.0}%", 100 * Results.FullErrors / Results.FullMeasureCount);
				verification_step5_weight_avrg.Text = string.Format("{0:0.0000} кг", Results.WeightAvg / 1000);
				verification_step5_weight_spread.Text = string.Format("{0:0.00} г", Results.WeightDelta);
				verification_step5_weight_noise.Text = string.Format("{0:0.0} г", Results.Sigma);
				verification_step5_noise_spread.Text = string.Format("{0:0.0} г", Results.SigmsDelta);
				verification_step5_noise_sko.Text = string.Format("{0:0.0} г", Results.SigmaSKO);

				Results.WeightForTest = verification_step5_weight.Text ?? "null";
				Results.WeightForTestLat = verification_step5_weight_lat.Text ?? "null";
				Result_Stage5 = Results;
			}
			else
			{
				verification_step5_measure_count.Text = "---";
				verification_step5_error_count.Text = "---";
				verification_step5_weight_avrg.Text = "---";
				verification_step5_weight_spread.Text = "---";
				verification_step5_weight_noise.Text = "---";
				verification_step5_noise_spread.Text = "---";
				verification_step5_noise_sko.Text = "---";

				Result_Stage5 = null;
			}
		}

		/// <summary>
		/// Shows the rows of Result_Stage5 in the same header-plus-lines layout as step 4.
		/// </summary>
		private void ShowResultStep5_Clicked(object sender, RoutedEventArgs args)
		{
			if (Result_Stage5 == null)
			{
				Common_Class.MessageBoxShow(this, "Нет результатов для отображения", "Ошибка");
				return;
			}

			string Data = String.Format("{0}; {1}; {2}; {3}", "Показания", "Вес", "Шум", "Код ошибки");
			foreach (var item in Result_Stage5.dataResult)
			{
				Data += "\r\n" + item;
			}
			Common_Class.MessageBoxShow(this, Data, "Результаты", MessageBoxButtons.Ok, MessageBoxType.Information);
		}

		/// <summary>
		/// Step 6 counterpart, refreshing verification_step6_weight_lat.
		/// </summary>
		private void SetLatituseStep6_Clicked(object sender, RoutedEventArgs args)
		{
			WeightStep6_Changed(null, null);
		}

		/// <summary>
		/// Step 6 copy of the latitude recomputation; the label it writes is what
		/// CalculateStep6_Clicked stores as WeightForTestLat.
		/// </summary>
		private void WeightStep6_Changed(object sender, RoutedEventArgs args)
		{
			double Weight;
			if (double.TryParse(verification_step6_weight.Text, out Weight))
			{
				if (verification_using_latitude.IsChecked == true)
				{
					if (!int.TryParse(verification_latitude_calibrate.Text, out LatitudeCalibrate))
					{
						verification_step6_weight_lat.Text = "0";
						return;
					}

					if (!int.TryParse(verification_latitude_using.Text, out LatitudeUser))
					{
						verification_step6_weight_lat.Text = "0";
						return;
					}

					verification_step6_weight_lat.Text = string.Format("{0:0.0000}", Latitude.GetLatWeight(Weight, LatitudeCalibrate, LatitudeUser));
				}
				else
				{
					verification_step6_weight_lat.Text = verification_step6_weight.Text;
				}
			}
			else
			{
				verification_step6_weight_lat.Text = "---";
			}
		}

		/// <summary>
		/// Fills the step 6 labels and holds the result in Result_Stage6, which TestStage stage 5
		/// requires before it allows the next tab.
		/// </summary>
		private void CalculateStep6_Clicked(object sender, RoutedEventArgs args)
		{
			var Results = CheckResults.Calculate(mParam, "Минимальный вес");
			if (Results != null && Results.FullMeasureCount > 0)
			{
				verification_step6_measure_count.Text = Results.FullMeasureCount.ToString();
				verification_step6_error_count.Text = string.Format("{0:0.0}%", 100 * Results.FullErrors / Results.FullMeasureCount);
				verification_step6_weight_avrg.Text = string.Format("{0:0.0000} кг", Results.WeightAvg / 1000);
				verification_step6_weight_spread.Text = string.Format("{0:0.00} г", Results.WeightDelta);
				verification_step6_weight_noise.Text = string.Format("{0:0.0} г", Results.Sigma);
				verification_step6_noise_spread.Text = string.Format("{0:0.0} г", Results.SigmsDelta);
				verification_step6_noise_sko.Text = string.Format("{0:0.0} г", Results.SigmaSKO);

				Results.WeightForTest = verification_step6_weight.Text ?? "null";
				Results.WeightForTestLat = verification_step6_weight_lat.Text ?? "null";
				Result_Stage6 = Results;
			}
			else
			{
				verification_step6_measure_count.Text = "---";
				verification_step6_error_count.Text = "---";
				verification_step6_weight_avrg.Text = "---";
				verification_step6_weight_spread.Text = "---";
				verification_step6_weight_noise.Text = "---";
				verification_step6_noise_spread.Text = "---";
				verification_step6_noise_sko.Text = "---";

				Result_Stage6 = null;
			}
		}

		/// <summary>
		/// Shows the rows of Result_Stage6, or an error when no step 6 calculation is held.
		/// </summary>
		private void ShowResultStep6_Clicked(object sender, RoutedEventArgs args)
		{
			if (Result_Stage6 == null)
			{
				Common_Class.MessageBoxShow(this, "Нет результатов для отображения", "Ошибка");
				return;
			}

			string Data = String.Format("{0}; {1}; {2}; {3}", "Показания", "Вес", "Шум", "Код ошибки");
			foreach (var item in Result_Stage6.dataResult)
			{
				Data += "\r\n" + item;
			}
			Common_Class.MessageBoxShow(this, Data, "Результаты", MessageBoxButtons.Ok, MessageBoxType.Information);
		}

		/// <summary>
		/// Step 7 counterpart, refreshing verification_step7_weight_lat.
		/// </summary>
		private void SetLatituseStep7_Clicked(object sender, RoutedEventArgs args)
		{
			WeightStep7_Changed(null, null);
		}

		/// <summary>
		/// Step 7 copy of the latitude recomputation, writing verification_step7_weight_lat.
		/// </summary>
		private void WeightStep7_Changed(object sender, RoutedEventArgs args)
		{
			double Weight;
			if (double.TryParse(verification_step7_weight.Text, out Weight))
			{
				if (verification_using_latitude.IsChecked == true)
				{
					if (!int.TryParse(verification_latitude_calibrate.Text, out LatitudeCalibrate))
					{
						verification_step7_weight_lat.Text = "0";
						return;
					}

					if (!int.TryParse(verification_latitude_using.Text, out LatitudeUser))
					{
						verification_step7_weight_lat.Text = "0";
						return;
					}

					verification_step7_weight_lat.Text = string.Format("{0:0.0000}", Latitude.GetLatWeight(Weight, LatitudeCalibrate, LatitudeUser));
				}
				else
				{
					verification_step7_weight_lat.Text = verification_step7_weight.Text;
				}
			}
			else
			{
				verification_step7_weight_lat.Text = "---";
			}
		}

		/// <summary>
		/// Only writes a line to the console; nothing else reacts to this text change.
		/// </summary>
		private void WeightStep8_Changed(object sender, TextChangedEventArgs args)
		{
			Console.WriteLine("Изменен вес, шаг 9");
		}

		/// <summary>
		/// Fills the step 7 labels and holds the result in Result_Stage7 for TestStage stage 6, or
		/// resets the labels and clears it when there are no full measurements.
		/// </summary>
		private void CalculateStep7_Clicked(object sender, RoutedEventArgs args)
		{
			var Results = CheckResults.Calculate(mParam, "Минимальный вес");
			if (Results != null && Results.FullMeasureCount > 0)
			{
				verification_step7_measure_count.Text = Results.FullMeasureCount.ToString();
				verification_step7_error_count.Text = string.Format("{0:0.0}%", 100 * Results.FullErrors / Results.FullMeasureCount);
				verification_step7_weight_avrg.Text = string.Format("{0:0.0000} кг", Results.WeightAvg / 1000);
				verification_step7_weight_spread.Text = string.Format("{0:0.00} г", Results.WeightDelta);
				verification_step7_weight_noise.Text = string.Format("{0:0.0} г", Results.Sigma);
				verification_step7_noise_spread.Text = string.Format("{0:0.0} г", Results.SigmsDelta);
				verification_step7_noise_sko.Text = string.Format("{0:0.0} г", Results.SigmaSKO);

				Results.WeightForTest = verification_step7_weight.Text ?? "null";
				Results.WeightForTestLat = verification_step7_weight_lat.Text ?? "null";
				Result_Stage7 = Results;
			}
			else
			{
				verification_step7_measure_count.Text = "---";
				verification_step7_error_count.Text = "---";
				verification_step7_weight_avrg.Text = "---";
				verification_step7_weight_spread.Text = "---";
				verification_step7_weight_noise.Text = "---";
				verification_step7_noise_spread.Text = "---";
				verification_step7_noise_sko.Text = "---";

				Result_Stage7 = null;
			}
		}

		/// <summary>
		/// Shows the rows of Result_Stage7, or an error when no step 7 calculation is held.
		/// </summary>
		private void ShowResultStep7_Clicked(object sender, RoutedEventArgs args)
		{
			if (Result_Stage7 == null)
			{
				Common_Class.MessageBoxShow(this, "Нет результатов для отображения", "Ошибка");
				return;
			}

			string Data = String.Format("{0}; {1}; {2}; {3}", "Показания", "Вес", "Шум", "Код ошибки");
			foreach (var item in Result_Stage7.dataResult)
			{
				Data += "\r\n" + item;
			}
			Common_Class.MessageBoxShow(this, Data, "Результаты", MessageBoxButtons.Ok, MessageBoxType.Information);
		}

		#region <Инициализация шагов>
		/// <summary>
		/// Prepares a tab on entry; RespondClicked and SkipStep_Clicked call it right after
		/// changing the selected index. Stages 0 to 2 fill selection lists and instruction text.
		/// Stages 3 to 6 fill tolerance labels from Gate_Class.GetDeltas and call
		/// CheckResults.DeleteResults, before any Calculate click on that tab. Indices without a
		/// case do nothing.
		/// </summary>
		private void InitStage(int stage)
		{
			switch (stage)
			{
				case 0:
					#region <Стартовая инициализация>
					// Checking the box, writing the default latitudes 43 and 54, then unchecking
					// it leaves the window with correction off but both latitude boxes pre-filled.
					verification_using_latitude.IsChecked = true;
					verification_latitude_calibrate.Text = "43";
					verification_latitude_using.Text = "54";
					verification_using_latitude.IsChecked = false;

					// The model list depends on the scale's NPV. Only 3, 6, 15, 30 and 60 are
					// handled, and each selects its first entry.
					switch (mScaleInfo.NPV)
					{
						case 3:
							verification_type_scale.Items.Add("ЧВ-02-K-3");
							verification_type_scale.Items.Add("ЧВ-02-C-3");
							verification_type_scale.SelectedIndex = 0;
							break;
						case 6:
							verification_type_scale.Items.Add("ЧВ-02-C-6");
							verification_type_scale.SelectedIndex = 0;
							break;
						case 15:
							verification_type_scale.Items.Add("ЧВ-02-C-15");
							verification_type_scale.Items.Add("ЧВ-02-Б-15");
							verification_type_scale.SelectedIndex = 0;
							break;
						case 30:
							verification_type_scale.Items.Add("ЧВ-02-Б-30");
							verification_type_scale.SelectedIndex = 0;
							break;
						case 60:
							verification_type_scale.Items.Add("ЧВ-02-Б-60");
							verification_type_scale.Items.Add("ЧВ-02-Г-60");
							verification_type_scale.SelectedIndex = 0;
							break;
						// Any other NPV shows an error and reveals the calibration panel. It then
						// returns before the second list is filled and before the tolerance labels
						// are set.
						default:
							Common_Class.MessageBoxShow(this, "Ошибка НПВ весов, выполните заводскую калибровку", "Ошибка");
							verification_calibrate_stage1.IsVisible = true;
							return;
					}

					// The tab 0 list gets the same items and selection as the main list, so both
					// start on the same model.
					for (int i = 0; i < verification_type_scale.Items.Count; i++)
					{
						verification_type_scale_2.Items.Add(verification_type_scale.Items[i]);
					}

					verification_type_scale_2.SelectedIndex = verification_type_scale.SelectedIndex;

					// All five tolerance labels get the same text built from mScaleInfo.e.
					verification_stage3_d1.Text = verification_stage3_d2.Text = verification_stage3_d3.Text = verification_stage3_d4.Text = verification_stage3_d5.Text =
						string.Format("Допуск ±{0} г", mScaleInfo.e);

					#endregion
					break;
				case 1:
					#region <Ввод дополнительных данных>

					// Carries the choices made on tab 0 into the tab 1 controls. When
					// RespondClicked jumps over tab 1, this copy does not run.
					verification_type_scale.SelectedIndex = verification_type_scale_2.SelectedIndex;
					verification_serial_num.Text = verification_serial_num_2.Text;

					#endregion
					break;
				case 2:
					#region <Подготовка>
					// The load is a third of NPV; for example, NPV 15 gives "5 кг" in both
					// instructions.
					verification_stage3_p3.Text = string.Format("2. Установите груз массой {0} кг на центр платформы", mScaleInfo.NPV / 3);
					verification_stage3_p5.Text = string.Format("4. Установите груз массой {0} кг на центр каждого сектора", mScaleInfo.NPV / 3);

					#endregion
					break;
				case 3:
					#region <Подготовка>
					// Reference mass by NPV: 100 for 6 and 15, 200 for 30, 400 for 60, and 50 for
					// anything else, which includes NPV 3.
					int weightBase = 50;
					switch (mScaleInfo.NPV)
					{
						case 6:
						case 15:
							weightBase = 100;
							break;
						case 30:
							weightBase = 200;
							break;
						case 60:
							weightBase = 400;
							break;
						default:
							weightBase = 50;
							break;
					}

					// Each measuring stage asks GetDeltas for its tolerances with its own second
					// argument: 20 here, then 3000, 500 and 2000 in the following stages.
					var Deltas = Gate_Class.GetDeltas(mScaleInfo.NPV, 20, mScaleInfo.Diaps, false);
					verification_stage4_p1.Text = string.Format("1. Подготовьте груз массой чуть больше {0} г", weightBase);
					// Formatted with one decimal, so a tolerance of 2.5 shows as "±2.5 г".
					verification_stage4_d2.Text = string.Format("Допуск ±{0:0.0} г", Deltas.Gate_e);
					verification_stage4_d3.Text = string.Format("Допуск {0:0.0} г", Deltas.Gate_Max);
					// The three count tolerances are cast to int, which truncates fractions; for
					// example, 3.9 shows as "3".
					verification_stage4_d4.Text = string.Format("Допуск {0}", (int)Deltas.Gate_Delta);
					verification_stage4_d5.Text = string.Format("Допуск {0}", (int)Deltas.Gate_DeltaMax);
					verification_stage4_d6.Text = string.Format("Допуск {0}", (int)Deltas.Gate_DeltaSko);

					// Called on entering the stage, before any Calculate click on this tab.
					CheckResults.DeleteResults(mParam);
					#endregion
					break;
				case 4:
					#region <Подготовка>
					Deltas = Gate_Class.GetDeltas(mScaleInfo.NPV, 3000, mScaleInfo.Diaps, false);
					verification_stage5_p1.Text = string.Format("1. Подготовьте груз массой чуть меньше {0} кг", mScaleInfo.NPV);
					// Unlike the other stages, e and Max are cast to int here, so a fraction is
					// dropped; for example, 2.7 shows as "±2 г".
					verification_stage5_d2.Text = string.Format("Допуск ±{0} г", (int)Deltas.Gate_e);
					verification_stage5_d3.Text = string.Format("Допуск {0} г", (int)Deltas.Gate_Max);
					verification_stage5_d4.Text = string.Format("Допуск {0}", (int)Deltas.Gate_Delta);
					verification_stage5_d5.Text = string.Format("Допуск {0}", (int)Deltas.Gate_DeltaMax);
					verification_stage5_d6.Text = string.Format("Допуск {0}", (int)Deltas.Gate_DeltaSko);

					CheckResults.DeleteResults(mParam);
					#endregion
					break;
				case 5:
					#region <Подготовка>
					Deltas = Gate_Class.GetDeltas(mScaleInfo.NPV, 500, mScaleInfo.Diaps, false);
					// For example, NPV 15 gives 15 * 5.0 / 30 = 2.5, shown as "2.5 кг"; NPV 60
					// gives "10.0 кг".
					verification_stage6_p1.Text = string.Format("1. Подготовьте груз массой примерно {0:0.0} кг", mScaleInfo.NPV * 5.0 / 30);
					verification_stage6_d2.Text = string.Format("Допуск ±{0:0.0} г", Deltas.Gate_e);
					verification_stage6_d3.Text = string.Format("Допуск {0:0.0} г", Deltas.Gate_Max);
					verification_stage6_d4.Text = string.Format("Допуск {0}", (int)Deltas.Gate_Delta);
					verification_stage6_d5.Text = string.Format("Допуск {0}", (int)Deltas.Gate_DeltaMax);
					verification_stage6_d6.Text = string.Format("Допуск {0}", (int)Deltas.Gate_DeltaSko);

					CheckResults.DeleteResults(mParam);
					#endregion
					break;
				case 6:
					#region <Подготовка>
					Deltas = Gate_Class.GetDeltas(mScaleInfo.NPV, 2000, mScaleInfo.Diaps, false);
					// For example, NPV 15 gives 10 kg and NPV 60 gives 40 kg.
					verification_stage7_p1.Text = string.Format("1. Подготовьте груз массой примерно {0} кг", mScaleInfo.NPV * 2 / 3);
					verification_stage7_d2.Text = string.Format("Допуск ±{0:0.0} г", Deltas.Gate_e);
					verification_stage7_d3.Text = string.Format("Допуск {0:0.0} г", Deltas.Gate_Max);
					verification_stage7_d4.Text = string.Format("Допуск {0}", (int)Deltas.Gate_Delta);
					verification_stage7_d5.Text = string.Format("Допуск {0}", (int)Deltas.Gate_DeltaMax);
					verification_stage7_d6.Text = string.Format("Допуск {0}", (int)Deltas.Gate_DeltaSko);

					CheckResults.DeleteResults(mParam);
					#endregion
					break;
			}
		}
		#endregion

		#region <Коммон>
		/// <summary>
		/// Validates and saves the inputs of the tab with the given index; returning false keeps
		/// RespondClicked on the current tab. Input errors show a message and return false. For
		/// stages 0 and 2, a failed save is reported but still returns true. Stages 3 to 6 return
		/// false without a message when no Calculate result is held, and indices without a case
		/// pass.
		/// </summary>
		private bool TestStage(int stage)
		{
			string Data = "";
			string Data_2 = "";
			switch (stage)
			{
				case 0:
					#region <Стартовая инициализация>
					// SelectedValue may be null; the ?. and ?? operators turn that into an empty
					// string, so the emptiness check covers it.
					Data = verification_type_scale_2.SelectedValue?.ToString() ?? "";
					if (Data == null || Data == "")
					{
						Common_Class.MessageBoxShow(this, "Не выбран тип чеквейера", "Ошибка");
						return false;
					}

					string verification_type_scale_2_q = Data;

					Data = verification_serial_num_2.Text;
					if (Data == null || Data == "")
					{
						Common_Class.MessageBoxShow(this, "Не указан серийный номер чеквейера", "Ошибка");
						return false;
					}
					string verification_serial_num_2_q = Data;

					// With correction off, the latitude boxes are not read, and StoreInit receives
					// whatever the shared fields last held; that is 0 if an earlier parse failed.
					if (verification_using_latitude.IsChecked == true)
					{
						if (!int.TryParse(verification_latitude_calibrate.Text, out LatitudeCalibrate))
						{
							Common_Class.MessageBoxShow(this, "Не указана широта, на которой производится поверка", "Ошибка");
							return false;
						}

						if (!int.TryParse(verification_latitude_using.Text, out LatitudeUser))
						{
							Common_Class.MessageBoxShow(this, "Не указана широта эксплуатации", "Ошибка");
							return false;
						}
					}

					if (!CheckResults.StoreInit(mParam, verification_type_scale_2_q, verification_serial_num_2_q, LatitudeCalibrate, LatitudeUser))
					{
						Common_Class.MessageBoxShow(this, "Ошибка сохранения результатов", "Ошибка");
					}
					#endregion
					return true;
				case 1:
					#region <Ввод дополнительных данных>
					Data = verification_type_scale.SelectedValue?.ToString() ?? "";
					if (Data == null || Data == "")
					{
						Common_Class.MessageBoxShow(this, "Не выбран тип чеквейера", "Ошибка");
						return false;
					}

					Data = verification_serial_num.Text;
					if (Data == null || Data == "")
					{
						Common_Class.MessageBoxShow(this, "Не указан серийный номер чеквейера", "Ошибка");
						return false;
					}

					// Both speed boxes only need to be non-empty; their contents are not parsed.
					Data = verification_speed_auto.Text; Data_2 = verification_speed_manual.Text;
					if (Data == null || Data == "" || Data_2 == null || Data_2 == "")
					{
						Common_Class.MessageBoxShow(this, "Не введены результаты измерения скоростей чеквейера", "Ошибка");
						return false;
					}
					#endregion
					return true;
				case 2:
					#region <Проверка углов>
					// Seven values are parsed straight into the Check_Angles fields, and the first
					// failure stops with a message naming that field. The latitude weight comes
					// from the label filled by WeightAngle_Changed, so "---" fails here while "0"
					// is accepted.
					var Result = new Check_Angles();
					if (!double.TryParse(verification_step3_weight.Text, out Result.Weight))
					{
						Common_Class.MessageBoxShow(this, "Не введен вес груза", "Ошибка");
						return false;
					}
					if (!double.TryParse(verification_step3_weight_lat.Text, out Result.WeightLat))
					{
						Common_Class.MessageBoxShow(this, "Не введен вес груза (широта)", "Ошибка");
						return false;
					}
					if (!double.TryParse(verification_step3_weight_center.Text, out Result.Angle_C))
					{
						Common_Class.MessageBoxShow(this, "Не введены результаты измерения (цнетр)", "Ошибка");
						return false;
					}
					if (!double.TryParse(verification_step3_weight_s1.Text, out Result.Angle_1))
					{
						Common_Class.MessageBoxShow(this, "Не введены результаты измерения (угол 1)", "Ошибка");
						return false;
					}

					if (!double.TryParse(verification_step3_weight_s2.Text, out Result.Angle_2))
					{
						Common_Class.MessageBoxShow(this, "Не введены результаты измерения (угол 2)", "Ошибка");
						return false;
					}

					if (!double.TryParse(verification_step3_weight_s3.Text, out Result.Angle_3))
					{
						Common_Class.MessageBoxShow(this, "Не введены результаты измерения (угол 3)", "Ошибка");
						return false;
					}

					if (!double.TryParse(verification_step3_weight_s4.Text, out Result.Angle_4))
					{
						Common_Class.MessageBoxShow(this, "Не введены результаты измерения (угол 4)", "Ошибка");
						return false;
					}

					if (!CheckResults.StoreAngle(mParam, Result))
					{
						Common_Class.MessageBoxShow(this, "Ошибка сохранения результатов", "Ошибка");
					}
					#endregion
					return true;
				case 3:
					#region <Проверка минимального веса>
					// The step only needs a held Calculate result. Result_Stage4 is null until
					// CalculateStep4_Clicked finds at least one full measurement.
					if (Result_Stage4 == null)
					{
						return false;
					}

					CheckResults.StoreResults(mParam, Result_Stage4, "Проверка на минимальном весе.");
					#endregion
					return true;
				case 4:
					#region <Проверка максимального веса>
					if (Result_Stage5 == null)
					{
						return false;
					}

					CheckResults.StoreResults(mParam, Result_Stage5, "Проверка на максимальном весе.");
					#endregion
					return true;
				case 5:
					#region <Проверка 500 e>
					if (Result_Stage6 == null)
					{
						return false;
					}

					CheckResults.StoreResults(mParam, Result_Stage6, "Проверка на весе 500 e.");
					#endregion
					return true;
				case 6:
					#region <Проверка 2000 e>
					if (Result_Stage7 == null)
					{
						return false;
					}

					CheckResults.StoreResults(mParam, Result_Stage7, "Проверка на весе 2000 e.");
					#endregion
					return true;
				default:
					return true;
			}
		}

		/// <summary>
		/// Handler for moving forward: it validates the current tab and stays on it if validation
		/// fails. Below index 8 it advances one tab, jumping over tab 1 when
		/// verification_init_settings is not checked (for example, 0 goes to 2), then prepares the
		/// new tab. At index 8 or above it finishes, through onCloseWin when that callback is set,
		/// or otherwise by setting GlobalCloseEnable and closing the window.
		/// </summary>
		private void RespondClicked(object sender, RoutedEventArgs args)
		{
			if (!TestStage(MainTabControl.SelectedIndex))
			{
				return;
			}

			if (MainTabControl.SelectedIndex < 8)
			{
				MainTabControl.SelectedIndex++;
				if (verification_init_settings.IsChecked != true)
				{
					if (MainTabControl.SelectedIndex == 1)
						MainTabControl.SelectedIndex++;
				}
				InitStage(MainTabControl.SelectedIndex);
				return;
			}
			else
			{
				if (onCloseWin != null)
				{
					onCloseWin();
					return;
				}

				GlobalCloseEnable = true;
				this.Close();
			}
		}
		/// <summary>
		/// Advances without calling TestStage, so nothing from the current tab is validated or
		/// saved. It stops advancing at index 7 rather than 8 and never jumps over tab 1. At the
		/// end it finishes through onCloseWin when set, otherwise through CloseWin.
		/// </summary>
		private void SkipStep_Clicked(object sender, RoutedEventArgs args)
		{
			if (MainTabControl.SelectedIndex < 7)
			{
				MainTabControl.SelectedIndex++;
				InitStage(MainTabControl.SelectedIndex);
				return;
			}
			else
			{
				if (onCloseWin != null)
				{
					onCloseWin();
					return;
				}

				CloseWin();
			}
		}
		#endregion
	}
}
