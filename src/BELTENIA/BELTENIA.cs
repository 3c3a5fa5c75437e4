using Autodesk.AutoCAD.DatabaseServices;

namespace BELTENIA
{
    public enum eTextStyleName
    {
        TSSD_Rein,   //机械标准字体
        Standard   //标准字体

    }

    /// <summary>
    /// Values follow declaration order from zero, so add new fonts at the end to keep saved numbers
    /// valid.
    /// </summary>
    public enum eFontName
    {
        Tssdeng,     //英文
        HzChinese,   //黑体
        Txt,         //宋体
        China,       //大字体
        GbBig5,      //简繁体
        Tssdeng2,    //英文，不带下划线
        TssdChinese, //黑体，不带下划线
        Complex      //复体
    }
}
