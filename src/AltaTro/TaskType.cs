namespace AltaTro
{
    /// <summary>
    /// Type of the NK task, with specific icons, which should map to a handler type.
    /// </summary>
    public enum TaskType
	{
		Building,
		Generic,
		Terrain,
		Vegetation,
		TwoDee,
		Ortofoto
	}
}
