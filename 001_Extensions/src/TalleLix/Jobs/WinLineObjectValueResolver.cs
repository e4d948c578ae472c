using System;
using DevExpress.Xpo;
using Microsoft.Extensions.Logging;
using TalleLix.Extensions;
using MesoXPO;
using MesoXPO.Models.Base;

namespace TalleLix.Jobs
{
    /// <summary>
    /// Each lookup is logged on failure and turned into a fallback value instead of throwing, so
    /// callers cannot tell a failed lookup from an empty value.
    /// </summary>
    public class WinLineObjectValueResolver
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly SystemUnitOfWork _unitOfWork;

        public WinLineObjectValueResolver(Microsoft.Extensions.Logging.ILogger logger,
                                          SystemUnitOfWork systemUnitOfWork)
        {
            _logger = logger;
            _unitOfWork = systemUnitOfWork;
        }

        /// <summary>
        /// Liest den Wert eines WinLine-Benutzerdefinierten Felds (UserdefColumn) für ein Objekt.
        /// </summary>
        public object GetUserdefinedColumnValueObject(int userColumnId, CompanyBaseMesoyear companyObject)
        {
            // Returns null both when the column has no value and when reading fails.
            try
            {
                return companyObject.GetUserdefinedColumnValue<object>(userColumnId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading Userdef Column {ColumnId} for Object {Object}", userColumnId, companyObject);
                return null;
            }
        }

        /// <summary>
        /// Liest den fertig formatierten Eigenschaftswert (Text) einer WinLine-Property für ein Objekt.
        /// </summary>
        public string GetWinLinePropertyValueText(int propertyId, CompanyBaseMesoyear companyObject)
        {
            try
            {
                // Passes the shared unit of work into the lookup and gives an empty string if it
                // throws.
                return companyObject.ErmittleEigenschafswertAlsText(_unitOfWork, propertyId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading Property {PropertyId} for Object {Object}", propertyId, companyObject);
                return string.Empty;
            }
        }

        /// <summary>
        /// Liefert den Wert einer XPO-Eigenschaft (z. B. "SIM_ID" oder "Box.Name") vom XP-Objekt.
        /// </summary>
        public object GetObjectPropertyValue(string propertyPath, XPBaseObject xpObject)
        {
            try
            {
                // Nutzt bereits vorhandene Helper im Projekt; keine Reflection-Duplikate nötig
               return XpHelper.GetNestedMemberValue(xpObject, propertyPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error resolving Property {PropertyName} for Object {Object}", propertyPath, xpObject);
                return null;
            }
        }

        /// <summary>
        /// Ersetzt für eine Zeichenfolge den Wert einer WinLine-Benutzerdefinierte Spalte für ein Objekt.
        /// </summary>
        public string ReplaceObjectUserdefinedColumnValue(int userColumnId, CompanyBaseMesoyear companyObject)
        {
            try
            {
                var value = companyObject.GetUserdefinedColumnValue<object>(userColumnId);
                // A null value becomes an empty string, so this method never returns null.
                return value?.ToString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error replacing Userdefinied Column {ColumnId} for Object {Object}", userColumnId, companyObject);
                return string.Empty;
            }
        }

        /// <summary>
        /// Ersetzt für eine Zeichenfolge den Eigenschaftswert (Text) einer WinLine-Property für ein Objekt.
        /// </summary>
        public string ReplaceObjectWinLinePropertyValue(int propertyId, CompanyBaseMesoyear companyObject)
        {
            try
            {
                // Same lookup as GetWinLinePropertyValueText; only the log message differs.
                return companyObject.ErmittleEigenschafswertAlsText(_unitOfWork, propertyId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error replacing Property {PropertyId} for Object {Object}", propertyId, companyObject);
                return string.Empty;
            }
        }

        /// <summary>
        /// Ersetzt für eine Zeichenfolge den Wert einer XPO-Systemeigenschaft (z. B. "SIM_ID" oder "Box.Name") vom XP-Objekt.
        /// </summary>
        public string ReplaceObjectPropertyValue(string propertyName, XPBaseObject xpObject)
        {
            try
            {
                // Nutzt bereits vorhandene Helper im Projekt; keine Reflection-Duplikate nötig
                return XpHelper.GetNestedMemberValue(xpObject, propertyName)?.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error replacing Property {PropertyName} for Object {Object}", propertyName, xpObject);
                return string.Empty;
            }
        }

    }
}
