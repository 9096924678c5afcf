<?xml version="1.0" encoding="utf-8"?>
<!-- The report's XML to HTML: its title, then each table in the report's order with its name,
     description and rows, or its picture; the cells that the table's highlight properties name
     are marked. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:xs="http://www.w3.org/2001/XMLSchema"
                xmlns:msdata="urn:schemas-microsoft-com:xml-msdata"
                xmlns:msprop="urn:schemas-microsoft-com:xml-msprop">
  <xsl:output method="html" encoding="utf-8" indent="yes"/>

  <xsl:variable name="report" select="/*"/>
  <xsl:variable name="dataSet" select="/*/xs:schema/xs:element[@msdata:IsDataSet='true']"/>

  <xsl:template match="/">
    <html>
      <head>
        <title><xsl:value-of select="$dataSet/@msprop:Title"/></title>
        <style>
          table { border-collapse: collapse; margin-bottom: 12pt; }
          th, td { border: 1px solid #808080; padding: 2pt 4pt; }
          th { background-color: #d9d9d9; }
          .Highlight { background-color: #ffff99; }
          .Good { background-color: #c6efce; }
          .Critical { background-color: #ffc7ce; }
        </style>
      </head>
      <body>
        <h1><xsl:value-of select="$dataSet/@msprop:Title"/></h1>
        <xsl:apply-templates select="$dataSet/xs:complexType/xs:choice/xs:element"/>
      </body>
    </html>
  </xsl:template>

  <!-- A table of the report -->
  <xsl:template match="xs:element">
    <xsl:variable name="tableName" select="@name"/>
    <xsl:variable name="table" select="."/>
    <xsl:variable name="columns" select="xs:complexType/xs:sequence/xs:element"/>
    <xsl:if test="@msprop:Name">
      <h2><xsl:value-of select="@msprop:Name"/></h2>
    </xsl:if>
    <xsl:if test="@msprop:Description">
      <p><xsl:value-of select="@msprop:Description"/></p>
    </xsl:if>
    <xsl:choose>
      <xsl:when test="@msprop:ImageData">
        <p>
          <img src="{@msprop:ImageData}" alt="{@msprop:ImageName}">
            <xsl:if test="@msprop:ImageWidth != 'auto'">
              <xsl:attribute name="width"><xsl:value-of select="@msprop:ImageWidth"/></xsl:attribute>
            </xsl:if>
            <xsl:if test="@msprop:ImageHeight != 'auto'">
              <xsl:attribute name="height"><xsl:value-of select="@msprop:ImageHeight"/></xsl:attribute>
            </xsl:if>
          </img>
        </p>
      </xsl:when>
      <xsl:when test="$columns">
        <table>
          <xsl:if test="not(@msprop:HideHeader = 'true')">
            <tr>
              <xsl:for-each select="$columns">
                <th>
                  <xsl:choose>
                    <xsl:when test="@msprop:Name"><xsl:value-of select="@msprop:Name"/></xsl:when>
                    <xsl:otherwise><xsl:value-of select="@name"/></xsl:otherwise>
                  </xsl:choose>
                </th>
              </xsl:for-each>
            </tr>
          </xsl:if>
          <xsl:for-each select="$report/*[local-name() = $tableName]">
            <xsl:variable name="row" select="."/>
            <xsl:variable name="rowNumber" select="position()"/>
            <xsl:variable name="rowClass">
              <xsl:choose>
                <xsl:when test="contains($table/@msprop:HighlightAddedRows, concat(' ', $rowNumber, ';'))">Good</xsl:when>
                <xsl:when test="contains($table/@msprop:HighlightDeletedRows, concat(' ', $rowNumber, ';'))">Critical</xsl:when>
              </xsl:choose>
            </xsl:variable>
            <tr>
              <xsl:if test="$rowClass != ''">
                <xsl:attribute name="class"><xsl:value-of select="$rowClass"/></xsl:attribute>
              </xsl:if>
              <xsl:for-each select="$columns">
                <xsl:variable name="value" select="$row/*[local-name() = current()/@name]"/>
                <xsl:variable name="cellClass">
                  <xsl:choose>
                    <xsl:when test="contains($table/@msprop:HighlightChangedCells, concat(' ', $rowNumber, ',', position() - 2, ';'))">Highlight</xsl:when>
                    <xsl:otherwise>
                      <xsl:call-template name="highlight">
                        <xsl:with-param name="rules" select="$table/@msprop:Highlight"/>
                        <xsl:with-param name="value" select="string($value)"/>
                        <xsl:with-param name="column" select="current()"/>
                        <xsl:with-param name="position" select="position()"/>
                      </xsl:call-template>
                    </xsl:otherwise>
                  </xsl:choose>
                </xsl:variable>
                <td>
                  <xsl:if test="$cellClass != ''">
                    <xsl:attribute name="class"><xsl:value-of select="$cellClass"/></xsl:attribute>
                  </xsl:if>
                  <xsl:value-of select="$value"/>
                </td>
              </xsl:for-each>
            </tr>
          </xsl:for-each>
        </table>
      </xsl:when>
    </xsl:choose>
  </xsl:template>

  <!-- The type of the first highlight rule ("column,index,value,comparer,type;") that the cell meets.
       An index of -1 applies the rule to every column. -->
  <xsl:template name="highlight">
    <xsl:param name="rules"/>
    <xsl:param name="value"/>
    <xsl:param name="column"/>
    <xsl:param name="position"/>
    <xsl:if test="contains($rules, ';')">
      <xsl:variable name="rule" select="substring-before($rules, ';')"/>
      <xsl:variable name="name" select="substring-before($rule, ',')"/>
      <xsl:variable name="rest1" select="substring-after($rule, ',')"/>
      <xsl:variable name="index" select="substring-before($rest1, ',')"/>
      <xsl:variable name="rest2" select="substring-after($rest1, ',')"/>
      <xsl:variable name="type" select="substring-after(substring-after($rest2, ','), ',')"/>
      <xsl:variable name="comparer" select="substring-before(substring-after($rest2, ','), ',')"/>
      <xsl:variable name="limit" select="substring-before($rest2, ',')"/>
      <xsl:variable name="numeric" select="string(number($value)) != 'NaN' and string(number($limit)) != 'NaN'"/>
      <xsl:variable name="applies" select="$index = '-1' or $name = $column/@msprop:Name or $name = $column/@name"/>
      <xsl:variable name="met" select="$applies and (
          ($comparer = 'EqualTo' and (($numeric and number($value) = number($limit)) or (not($numeric) and $value = $limit)))
          or ($comparer = 'NotEqualTo' and (($numeric and number($value) != number($limit)) or (not($numeric) and $value != $limit)))
          or ($comparer = 'LessThan' and $numeric and number($value) &lt; number($limit))
          or ($comparer = 'LessThanEqualTo' and $numeric and number($value) &lt;= number($limit))
          or ($comparer = 'GreaterThan' and $numeric and number($value) &gt; number($limit))
          or ($comparer = 'GreaterThanEqualTo' and $numeric and number($value) &gt;= number($limit))
          or ($comparer = 'Contains' and contains($value, $limit))
          or ($comparer = 'ContainsNot' and not(contains($value, $limit))))"/>
      <xsl:choose>
        <xsl:when test="$met"><xsl:value-of select="$type"/></xsl:when>
        <xsl:otherwise>
          <xsl:call-template name="highlight">
            <xsl:with-param name="rules" select="substring-after($rules, ';')"/>
            <xsl:with-param name="value" select="$value"/>
            <xsl:with-param name="column" select="$column"/>
            <xsl:with-param name="position" select="$position"/>
          </xsl:call-template>
        </xsl:otherwise>
      </xsl:choose>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
