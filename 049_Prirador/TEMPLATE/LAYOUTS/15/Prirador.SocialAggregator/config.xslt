<?xml version="1.0" encoding="utf-8"?>
<!-- The web part's body from its feed configuration: the container the feeds script fills. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" />
  <xsl:template match="/">
    <div class="prirador-feeds"><ul class="prirador-feed-items"></ul></div>
  </xsl:template>
</xsl:stylesheet>
