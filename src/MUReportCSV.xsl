<?xml version="1.0" encoding="utf-8"?>
<!-- The report's XML to CSV: each data table as its name, a header line and its rows, the fields
     parted by the report's ListSeparator and quoted where they hold it, a quote or a line break. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:xs="http://www.w3.org/2001/XMLSchema"
                xmlns:msdata="urn:schemas-microsoft-com:xml-msdata"
                xmlns:msprop="urn:schemas-microsoft-com:xml-msprop">
  <xsl:output method="text" encoding="utf-8"/>

  <xsl:variable name="report" select="/*"/>
  <xsl:variable name="dataSet" select="/*/xs:schema/xs:element[@msdata:IsDataSet='true']"/>
  <xsl:variable name="separator">
    <xsl:choose>
      <xsl:when test="$dataSet/@msprop:ListSeparator"><xsl:value-of select="$dataSet/@msprop:ListSeparator"/></xsl:when>
      <xsl:otherwise>,</xsl:otherwise>
    </xsl:choose>
  </xsl:variable>

  <xsl:template match="/">
    <xsl:for-each select="$dataSet/xs:complexType/xs:choice/xs:element[xs:complexType/xs:sequence/xs:element]">
      <xsl:variable name="tableName" select="@name"/>
      <xsl:variable name="columns" select="xs:complexType/xs:sequence/xs:element"/>
      <xsl:call-template name="field">
        <xsl:with-param name="text" select="concat(@msprop:Name, substring(@name, 1, 1000 * not(@msprop:Name)))"/>
      </xsl:call-template>
      <xsl:text>&#10;</xsl:text>
      <xsl:for-each select="$columns">
        <xsl:if test="position() > 1"><xsl:value-of select="$separator"/></xsl:if>
        <xsl:call-template name="field">
          <xsl:with-param name="text" select="concat(@msprop:Name, substring(@name, 1, 1000 * not(@msprop:Name)))"/>
        </xsl:call-template>
      </xsl:for-each>
      <xsl:text>&#10;</xsl:text>
      <xsl:for-each select="$report/*[local-name() = $tableName]">
        <xsl:variable name="row" select="."/>
        <xsl:for-each select="$columns">
          <xsl:if test="position() > 1"><xsl:value-of select="$separator"/></xsl:if>
          <xsl:call-template name="field">
            <xsl:with-param name="text" select="string($row/*[local-name() = current()/@name])"/>
          </xsl:call-template>
        </xsl:for-each>
        <xsl:text>&#10;</xsl:text>
      </xsl:for-each>
      <xsl:text>&#10;</xsl:text>
    </xsl:for-each>
  </xsl:template>

  <xsl:template name="field">
    <xsl:param name="text"/>
    <xsl:choose>
      <xsl:when test="contains($text, $separator) or contains($text, '&quot;') or contains($text, '&#10;')">
        <xsl:text>"</xsl:text>
        <xsl:call-template name="doubleQuotes">
          <xsl:with-param name="text" select="$text"/>
        </xsl:call-template>
        <xsl:text>"</xsl:text>
      </xsl:when>
      <xsl:otherwise><xsl:value-of select="$text"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template name="doubleQuotes">
    <xsl:param name="text"/>
    <xsl:choose>
      <xsl:when test="contains($text, '&quot;')">
        <xsl:value-of select="concat(substring-before($text, '&quot;'), '&quot;&quot;')"/>
        <xsl:call-template name="doubleQuotes">
          <xsl:with-param name="text" select="substring-after($text, '&quot;')"/>
        </xsl:call-template>
      </xsl:when>
      <xsl:otherwise><xsl:value-of select="$text"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
