using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using ReactiveUI;
using wline.Views;

namespace Common
{
    /// <summary>
    /// Класс полей этикетки.
    /// </summary>
    [Serializable]
    public class ShildClass : ICloneable
    {
        /// <summary>
        /// Идентификатор в базе данных.
        /// </summary>
        public int id = 0;

        /// <summary>
        /// Ширина шилдика мм.
        /// </summary>
        public int shildWidth = 50;

        /// <summary>
        /// Высота шилдика мм.
        /// </summary>
        public int shildHeight = 40;

        /// <summary>
        /// Высота пробела между стикерами мм.
        /// </summary>
        public int shildGap = 3;

        /// <summary>
        /// Ширина шилдика pt.
        /// </summary>
        public int shildWidthPt = 400;

        /// <summary>
        /// Высота шилдика pt.
        /// </summary>
        public int shildHeightPt = 320;

        /// <summary>
        /// Файл макета.
        /// </summary>
        public string fileName = "";

        /// <summary>
        /// Имя макета.
        /// </summary>
        public string shildName = "";

        /// <summary>
        /// Идентификатор принтера.
        /// </summary>
        public int PrinterID = 0;

        /// <summary>
        /// Флаг, что запись была обновлена.
        /// </summary>
        public bool isUpdate = false;

        /// <summary>
        /// Флаг, что запись удалена.
        /// </summary>
        public bool isDeleted = false;
        public int isUse = 1;
        public string PrinterName = "";

        /// <summary>
        /// Поля макета.
        /// </summary>
        public List<FieldClass> Fields = new List<FieldClass>();
        public object Clone()
        {
            // Shallow: the clone shares the Fields list with the original.
            return MemberwiseClone();
        }
        public static ShildClass Clone(ShildClass st)
        {
            return (ShildClass)st.Clone();
        }
        public ShildClass Copy()
        {
            return (ShildClass)Clone();
        }

        /// <summary>
        /// Полное копирование.
        /// </summary>
        /// <param name="sh_in"></param>
        /// <param name="isCopyFields"></param>
        /// <returns></returns>
        public static ShildClass Copy(ShildClass sh_in, bool isCopyFields)
        {
            // Fields are deep-copied only when isCopyFields is set and the list is non-empty;
            // otherwise the clone still shares the original list.
            ShildClass sh_out = (ShildClass)sh_in.Clone();
            if (isCopyFields)
            {
                if (sh_in.Fields != null)
                {
                    if (sh_in.Fields.Count > 0)
                    {
                        sh_out.Fields = new List<FieldClass>();
                        foreach (FieldClass fld in sh_in.Fields)
                        {
                            sh_out.Fields.Add(fld.Copy());
                        }
                    }
                }
            }

            return sh_out;
        }

        /// <summary>
        /// Возвращает id, если в списке есть запись с таким же id.
        /// </summary>
        /// <param name="pdi"></param>
        /// <returns>Значение id или -1.</returns>
        public int GetIdIndex(List<ShildClass> pdi)
        {
            foreach (ShildClass sh in pdi)
            {
                if (sh.id == id)
                {
                    return id;
                }
            }
            return -1;
        }
        /// <summary>
        /// The Fields list, PrinterName and the update and delete flags are ignored, so layouts
        /// that differ only in their fields compare equal.
        /// </summary>
        public bool Compare(ShildClass shc)
        {
            if (id != shc.id) return false;
            if (shildWidth != shc.shildWidth) return false;
            if (shildHeight != shc.shildHeight) return false;
            if (shildGap != shc.shildGap) return false;
            if (shildWidthPt != shc.shildWidthPt) return false;
            if (shildHeightPt != shc.shildHeightPt) return false;
            if (fileName != shc.fileName) return false;
            if (shildName != shc.shildName) return false;
            if (PrinterID != shc.PrinterID) return false;
            if (isUse != shc.isUse) return false;

            return true;
        }

        /// <summary>
        /// Список имен изображений
        /// </summary>
        /// <returns></returns>
        public List<FieldClass> GetImageFields()
        {
            // The returned fields are new objects that carry only imageName; every other property
            // is left at its default.
            List<FieldClass> imageFields = new List<FieldClass>();
            foreach (FieldClass field in Fields)
            {
                if (field.fType == FieldTypes.Image)
                {
                    FieldClass fd = new FieldClass
                    {
                        imageName = field.imageName
                    };
                    imageFields.Add(fd);
                }
            }

            return imageFields;
        }
    }

    /// <summary>
    /// Шаблон настроек с ключами.
    /// </summary>
    [Serializable]
    public class SettingsTemplate
    {
        public ulong key1;
        public ulong key3;

        public SettingsTemplate(ulong _key1)
        {
            key1 = _key1;
            key3 = 0;
        }

        public SettingsTemplate() { }
    }
}
