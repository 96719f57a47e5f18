/*
 * Plain settable record of one game's config; SaveConfig and GetConfig write and read it as JSON,
 * with each property name, unchanged, as its key.
 */
namespace BRITEZA.PlatformControl.Models;

public class ConfigSteps
{
	public int id { get; set; }
	public int igdbid { get; set; }
	public string? title { get; set; }
	public int afmf_ready { get; set; }
	public int rsr_ready { get; set; }
	public int fsr { get; set; }
	public int file_replace { get; set; }
	public string? changes { get; set; }
	public string? steps { get; set; }
	/// <summary>
	/// The in-game size that ApplyConfSettings compares with the display.
	/// </summary>
	public int res_width { get; set; }
	public int res_height { get; set; }
	public int upscaling { get; set; }
	public int framegen { get; set; }
	public int raytrace { get; set; }
	public int powergpu { get; set; }
	public string? device_snapshot { get; set; }
}
