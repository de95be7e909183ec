<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output omit-xml-declaration="yes"/>
  <xsl:template match="order">
    <invoice><xsl:value-of select="."/></invoice>
  </xsl:template>
</xsl:stylesheet>
